/*
 * Holds two sync mode identifiers as fixed string constants.
 */
namespace EPSyncTools.Core.Services;

// 音乐同步模式常量。
public static class SyncModes
{
    public const string MusicCopy = "music_copy";
    public const string ItunesSync = "itunes_sync";
}
