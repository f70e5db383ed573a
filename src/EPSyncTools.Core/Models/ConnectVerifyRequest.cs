/*
 * Carries the pairing request id and the entered code for verification, serialized under camelCase
 * keys; both default to empty strings, not null.
 */
using System.Text.Json.Serialization;

namespace EPSyncTools.Core.Models
{
    /// <summary>
    /// Запрос подтверждения pairing-кода.
    /// </summary>
    public sealed record ConnectVerifyRequest
    {
        [JsonPropertyName("requestId")]
        public string RequestId { get; init; } = string.Empty;

        [JsonPropertyName("code")]
        public string Code { get; init; } = string.Empty;
    }
}
