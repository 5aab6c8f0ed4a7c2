// Stand-in for the external settings-storage service: answers GET /api/data/?org=ORG&data_type=NAME from the
// file NAME.json in its folder as {"id", "org", "data_type", "raw_data"}, raw_data holding the file's text;
// 404 for a name it lacks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace SettingsStorage
{
    public sealed class StorageServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly string _folder;

        public StorageServer(int port, string folder)
        {
            _folder = folder;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/api/data/");
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception) // stopped
            {
                return;
            }

            var org = context.Request.QueryString["org"];
            var name = context.Request.QueryString["data_type"] ?? "";
            var file = Path.Combine(_folder, Path.GetFileName(name) + ".json");
            Console.WriteLine($"[storage] GET org={org} data_type={name}");
            if (name.Length == 0 || !File.Exists(file))
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }

            var body = JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                { "id", 1 },
                { "org", org },
                { "data_type", name },
                { "raw_data", File.ReadAllText(file) }
            });
            context.Response.ContentType = "application/json";
            context.Response.Close(Encoding.UTF8.GetBytes(body), false);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>Usage: SettingsStorage.exe PORT [FOLDER]; runs until it is stopped.</summary>
        static void Main(string[] args)
        {
            var folder = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            using (new StorageServer(int.Parse(args[0]), folder))
            {
                Console.WriteLine($"[storage] http://127.0.0.1:{args[0]}/api/data/ serving {folder}");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
