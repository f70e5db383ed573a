/*
 * Holds the JSON reply to a pairing-code check; Status is empty when absent, while Token and
 * Reason stay null unless the payload supplies them.
 */
using System.Text.Json.Serialization;

namespace EPSyncTools.Core.Models
{
    /// <summary>
    /// Ответ на проверку pairing-кода.
    /// </summary>
    public sealed record ConnectVerifyResponse
    {
        [JsonPropertyName("status")]
        public string Status { get; init; } = string.Empty;

        [JsonPropertyName("token")]
        public string? Token { get; init; }

        [JsonPropertyName("reason")]
        public string? Reason { get; init; }
    }
}
