/*
 * Describes a sync check request that is serialized to JSON: a mode and a file list, plus a
 * session id and a final-batch flag.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EPSyncTools.Core.Models;

public sealed record SyncCheckRequest(
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("files")] IReadOnlyList<SyncCheckFileItem> Files)
{
    [JsonPropertyName("sessionId")]
    public string SessionId { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to true, so a request built without setting it reports itself as the final batch.
    /// </summary>
    [JsonPropertyName("isFinalBatch")]
    public bool IsFinalBatch { get; init; } = true;
}
