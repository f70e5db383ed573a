/*
 * Defines the summary, progress and result records of a sync run. FromTracks turns planned track
 * actions into per-action counts and the byte total that will be transferred.
 */
using System.Collections.Generic;
using System.Linq;
using EPSyncTools.Core.Models;

namespace EPSyncTools.Core.Services;

public sealed record SyncSummary(int UploadCount, int UpdateCount, int DeleteCount, int SkipCount, int ConflictCount, long UploadSize)
{
    public static SyncSummary FromTracks(IEnumerable<TrackItem> tracks)
    {
        // Materialized once, so the six passes below don't enumerate the source again.
        var items = tracks.ToArray();
        // Only uploads and updates add bytes: a 5 MB upload and a 3 MB update give 8 MB. Empty
        // input gives all zeros.
        var uploadSize = items
            .Where(track => track.Action is SyncAction.Upload or SyncAction.Update)
            .Sum(track => track.Track.FileSize);

        return new SyncSummary(
            items.Count(track => track.Action == SyncAction.Upload),
            items.Count(track => track.Action == SyncAction.Update),
            items.Count(track => track.Action == SyncAction.Delete),
            items.Count(track => track.Action == SyncAction.Skip),
            items.Count(track => track.Action == SyncAction.Conflict),
            uploadSize);
    }
}

/// <summary>
/// The defaults let a report carry only a message.
/// </summary>
public sealed record SyncProgress(string Message, double Fraction = 0, int CompletedCount = 0, int FailedCount = 0, long CompletedSize = 0, double CurrentSpeed = 0, int ElapsedSeconds = 0);
public sealed record SyncRunResult(int SuccessCount, int FailedCount, int SyncedCount, long SyncedSize, double AverageSpeed, int ElapsedSeconds);
public sealed record SyncCheckProgress(int ProcessedCount, int TotalCount, int FileCount, int CurrentBatchSize);
