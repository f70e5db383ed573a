/*
 * Holds the JSON reply to starting a pairing session, mapped to camelCase keys; Status and
 * RequestId become empty strings when missing, Reason and ConnectedHost stay null.
 */
using System.Text.Json.Serialization;

namespace EPSyncTools.Core.Models
{
    /// <summary>
    /// Ответ на инициализацию pairing-сессии.
    /// </summary>
    public sealed record ConnectRequestResponse
    {
        [JsonPropertyName("status")]
        public string Status { get; init; } = string.Empty;

        [JsonPropertyName("requestId")]
        public string RequestId { get; init; } = string.Empty;

        [JsonPropertyName("reason")]
        public string? Reason { get; init; }

        [JsonPropertyName("connectedHost")]
        public string? ConnectedHost { get; init; }
    }
}
