using System.Text.Json.Serialization;

namespace EPSyncTools.Core.Models
{
    /// <summary>
    /// Статус проверки связи с сервером.
    /// </summary>
    public sealed record ConnectStatusResponse
    {
        /// <summary>
        /// Missing from the JSON, this stays false, so an empty body reads as not connected.
        /// </summary>
        [JsonPropertyName("connected")]
        public bool Connected { get; init; }

        [JsonPropertyName("hostIp")]
        public string? HostIp { get; init; }
    }
}
