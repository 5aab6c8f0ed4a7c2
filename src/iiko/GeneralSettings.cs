/*
 * Holds the static values used to query external settings: the host restaurant's department id,
 * sent as the organization, and two setting names.
 */
using System;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace LormeDor.Front.Plugins.SousChef.iiko
{
    public class GeneralSettings
    {
        [JsonProperty("CompanyId")]
        public static Guid CompanyId = PluginContext.Operations.GetHostRestaurant().DepartmentId;

        [JsonProperty("DesignSettingsName")]
        public static string DesignSettingsName { get; } = "SousChefDesignSettings";

        [JsonProperty("StatusesSettingsName")]
        public static string StatusesSettingsName { get; } = "SousChefStatusExtender";
    }
}
