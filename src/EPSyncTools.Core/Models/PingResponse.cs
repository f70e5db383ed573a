/*
 * Immutable records that are bound to JSON bodies, with each property mapped to a camelCase key by
 * System.Text.Json attributes. Init-only setters fix values once they are deserialized or
 * constructed. String and list properties default to empty values, so a key that is absent from
 * the JSON leaves an empty value rather than null.
 */
using System.Text.Json.Serialization;

namespace EPSyncTools.Core.Models;

/// <summary>
/// Storage figures are signed 64-bit values, so sizes above 2 GB fit without overflow.
/// </summary>
public sealed record PingResponse
{
    [JsonPropertyName("deviceName")] public string DeviceName { get; init; } = string.Empty;
    [JsonPropertyName("version")] public string Version { get; init; } = string.Empty;
    [JsonPropertyName("totalStorage")] public long TotalStorage { get; init; }
    [JsonPropertyName("freeStorage")] public long FreeStorage { get; init; }
    /// <summary>
    /// Starts as an empty collection, so callers can enumerate it even when the JSON has no
    /// "supportedFormats" key.
    /// </summary>
    [JsonPropertyName("supportedFormats")] public IReadOnlyList<string> SupportedFormats { get; init; } = [];
}

/// <summary>
/// Describes one file to be uploaded; FileSize and FileHash travel alongside the path and tags.
/// </summary>
public sealed record SyncUploadMetadata
{
    [JsonPropertyName("mode")] public string Mode { get; init; } = string.Empty;
    [JsonPropertyName("relativePath")] public string RelativePath { get; init; } = string.Empty;
    [JsonPropertyName("title")] public string Title { get; init; } = string.Empty;
    [JsonPropertyName("artist")] public string Artist { get; init; } = string.Empty;
    [JsonPropertyName("album")] public string Album { get; init; } = string.Empty;
    [JsonPropertyName("fileSize")] public long FileSize { get; init; }
    [JsonPropertyName("durationSeconds")] public double DurationSeconds { get; init; }
    [JsonPropertyName("format")] public string Format { get; init; } = string.Empty;
    [JsonPropertyName("fileHash")] public string FileHash { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to false when it is not set.
    /// </summary>
    [JsonPropertyName("overwrite")] public bool Overwrite { get; init; }
    /// <summary>File last-modified timestamp.</summary>
    [JsonPropertyName("fileModifiedTime")] public long FileModifiedTime { get; init; }
}

/// <summary>
/// Success and Skipped are separate flags, so a skipped item can be reported apart from a failure.
/// </summary>
public sealed record SyncUploadResponse
{
    [JsonPropertyName("id")] public string Id { get; init; } = string.Empty;
    [JsonPropertyName("success")] public bool Success { get; init; }
    [JsonPropertyName("skipped")] public bool Skipped { get; init; }
    /// <summary>
    /// Error, ResolvedName and ActualName are nullable and stay null when the JSON omits them.
    /// </summary>
    [JsonPropertyName("error")] public string? Error { get; init; }
    [JsonPropertyName("relativePath")] public string RelativePath { get; init; } = string.Empty;
    [JsonPropertyName("resolvedName")] public string? ResolvedName { get; init; }
    [JsonPropertyName("renamed")] public bool Renamed { get; init; }
    [JsonPropertyName("actualName")] public string? ActualName { get; init; }
}
