/*
 * Fetches a named setting from an external storage service and deserializes it into the requested
 * type. LoadExternalSettings builds a GET address from the configured storage URL, the department
 * id and the setting name. It sends the request built by ApiRequest and unwraps the
 * SettingsResponse envelope. Network failures are shown to the user and logged, and yield the
 * type's default value.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Resto.Front.Api;
using Newtonsoft.Json;
using LormeDor.Front.Plugins.SousChef.DTOs;

namespace LormeDor.Front.Plugins.SousChef.iiko
{
    public class SousChefSettingsForApp
    {
        #region External settings

        public static T LoadExternalSettings<T>(string settingName)
        {
            // For example, the name SousChefDesignSettings yields storageUrl?org=<department
            // id>&data_type=SousChefDesignSettings.
            var uri = $"{Properties.Settings.Default.storageUrl}?org={GeneralSettings.CompanyId}&data_type={settingName}";
            string method = "GET";

            try
            {
                using (HttpWebResponse response = (HttpWebResponse) ApiRequest(new Uri(uri), method).GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    // The body is JSON wrapping raw_data, itself a JSON string, so it is parsed twice;
                    // any status other than OK yields default. Disposing both frees the connection.
                    return response.StatusCode == HttpStatusCode.OK
                        ? JsonConvert.DeserializeObject<T>(JsonConvert.DeserializeObject<SettingsResponse>(reader.ReadToEnd()).RawData)
                        : default;
                }
            }
            catch (WebException ex)
            {
                // GetResponse also throws WebException for error HTTP statuses, so those land
                // here; JSON parsing errors are not caught here.
                PluginContext.Operations.AddErrorMessage("Ошибка при получении внешних настроек.", "SousChef", TimeSpan.FromSeconds(10));
                PluginContext.Log.Error("RQUEST: " + uri + "\nОшибка при получении внешних настроек.\n" + ex.Message);

                return default;
            }
        }

        private static HttpWebRequest ApiRequest(Uri uriWithQuerry, string method, object parameters = null)
        {
            var Request = (HttpWebRequest)WebRequest.Create(uriWithQuerry);

            Request.Method = method;
            Request.ContentType = "application/json";

            var data = JsonConvert.SerializeObject(parameters);
            // Json.NET serializes a null parameters object as the text "null", so calls without
            // parameters send no body.
            if (data != "null")
            {
                var dataStream = Encoding.UTF8.GetBytes(data);
                // The body is written before returning, so callers only need to call GetResponse.
                using (var streamWriter = Request.GetRequestStream())
                {
                    streamWriter.Write(dataStream, 0, dataStream.Length);
                }
            }
            return Request;
        }

        #endregion
    }
}
