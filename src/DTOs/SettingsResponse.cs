/*
 * Maps the storage service's JSON reply, whose raw_data holds the setting itself as a nested JSON
 * string that is deserialized separately.
 */
using Newtonsoft.Json;

namespace LormeDor.Front.Plugins.SousChef.DTOs
{
    public class SettingsResponse
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("org")]
        public string OrgId { get; set; }
        [JsonProperty("data_type")]
        public string DataType { get; set; }
        [JsonProperty("raw_data")]
        public string RawData { get; set; }
    }
}
