using System.Text.Json.Serialization;

namespace EPSyncTools.Core.Models
{
    /// <summary>
    /// Сервис сообщает, существует ли синхронизированный файл и его метаданные.
    /// </summary>
    public sealed record SyncExistsResponse
    {
        /// <summary>
        /// Without this flag, ModifiedTime and FileSize carry no meaning; a missing JSON field
        /// leaves it false.
        /// </summary>
        [JsonPropertyName("exists")]
        public bool Exists { get; init; }

        [JsonPropertyName("modifiedTime")]
        public long ModifiedTime { get; init; }

        [JsonPropertyName("fileSize")]
        public long FileSize { get; init; }
    }
}
