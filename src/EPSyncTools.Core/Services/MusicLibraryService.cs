/*
 * Scans local folders using only file-system metadata and never opens a file. Two methods list
 * directories: one returns root-relative paths for the whole tree, and the other returns the names
 * of first-level children only. The other two methods build MusicTrack records from files whose
 * extension is in the shared read-only set. In those records the Title comes from the file name,
 * and the tag, duration, bitrate and hash fields are left empty or zero. A folder that does not
 * exist yields an empty list. Results are sorted case-insensitively using the current culture.
 */
using EPSyncTools.Core.Models;

namespace EPSyncTools.Core.Services;

public sealed class MusicLibraryService
{
    /// <summary>
    /// FileInfo.Extension includes the leading dot, so entries carry it too. OrdinalIgnoreCase lets
    /// ".MP3" match. A file with no extension gives "" and is excluded.
    /// </summary>
    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".flac", ".wav", ".m4a", ".m4b", ".aac", ".ogg", ".oga",
        ".opus", ".amr", ".3gp", ".mp4", ".mka", ".webm"
    };

    /// <summary>
    /// Enumerate directories only (recursive) without reading any audio files.
    /// </summary>
    public static IReadOnlyList<string> EnumerateDirectoryPaths(string folderPath)
    {
        var root = new DirectoryInfo(folderPath);
        // A missing folder returns an empty array instead of throwing.
        if (!root.Exists)
        {
            return Array.Empty<string>();
        }

        // IgnoreInaccessible skips folders that deny access instead of aborting the whole walk.
        var options = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true };
        // Paths are made relative to the root and use forward slashes, for example
        // "C:\Music\Rock\Live" under "C:\Music" becomes "Rock/Live".
        return root.EnumerateDirectories("*", options)
                   .Select(dir => Path.GetRelativePath(root.FullName, dir.FullName).Replace('\\', '/'))
                   .OrderBy(path => path, StringComparer.CurrentCultureIgnoreCase)
                   .ToList();
    }

    /// <summary>
    /// List only direct child directory names (first-level subfolders, non-recursive) without reading any audio files.
    /// </summary>
    public static IReadOnlyList<string> EnumerateDirectChildren(string parentPath)
    {
        var parent = new DirectoryInfo(parentPath);
        if (!parent.Exists)
        {
            return Array.Empty<string>();
        }

        // Not recursive, and only the bare names are returned, not paths.
        var options = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = false };
        return parent.EnumerateDirectories("*", options)
                     .Select(d => d.Name)
                     .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                     .ToList();
    }

    /// <summary>
    /// Quick enumeration: scan directory tree for audio files using filesystem metadata only.
    /// Returns basic MusicTrack records with file path and size. Title = filename without extension.
    /// No tag reading — zero file open operations.
    /// </summary>
    public static IReadOnlyList<MusicTrack> QuickEnumerate(string folderPath)
    {
        var root = new DirectoryInfo(folderPath);
        if (!root.Exists)
        {
            return Array.Empty<MusicTrack>();
        }

        var enumerationOptions = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true };

        // Sorted by folder first and then by title. Files directly in the root have an empty
        // directory name, so they sort ahead of files in subfolders.
        return root.EnumerateFiles("*", enumerationOptions)
                   .Where(file => AudioExtensions.Contains(file.Extension))
                   .Select(file =>
                   {
                       // "Rock\Live\a.mp3" becomes "Rock/Live/a.mp3", so paths look the same on
                       // every platform.
                       var relative = Path.GetRelativePath(root.FullName, file.FullName).Replace('\\', '/');
                       // Id and FileHash stay empty because no content is read. Format drops the
                       // dot and lowercases the extension, so ".FLAC" becomes "flac".
                       return new MusicTrack
                       {
                           Id = string.Empty,
                           Title = Path.GetFileNameWithoutExtension(file.Name),
                           Artist = string.Empty,
                           Album = string.Empty,
                           FilePath = file.FullName,
                           RelativePath = relative,
                           FileSize = file.Length,
                           DurationSeconds = 0,
                           Format = file.Extension.TrimStart('.').ToLowerInvariant(),
                           BitRate = 0,
                           FileHash = string.Empty
                       };
                   })
                   .OrderBy(t => Path.GetDirectoryName(t.RelativePath), StringComparer.CurrentCultureIgnoreCase)
                   .ThenBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase)
                   .ToList();
    }

    /// <summary>
    /// Enumerate audio files in a specific directory (non-recursive).
    /// Returns MusicTrack records with Title = filename without extension.
    /// No tag reading; hash is skipped.
    /// </summary>
    public static IReadOnlyList<MusicTrack> EnumerateAudioFilesInDirectory(string directoryPath)
    {
        var dir = new DirectoryInfo(directoryPath);
        if (!dir.Exists)
        {
            return Array.Empty<MusicTrack>();
        }

        // Only files directly inside this folder are read. Each RelativePath is therefore just the
        // file name, and sorting is by title alone.
        return dir.EnumerateFiles("*")
                  .Where(file => AudioExtensions.Contains(file.Extension))
                  .Select(file =>
                  {
                      return new MusicTrack
                      {
                          Id = string.Empty,
                          Title = Path.GetFileNameWithoutExtension(file.Name),
                          Artist = string.Empty,
                          Album = string.Empty,
                          FilePath = file.FullName,
                          RelativePath = file.Name,
                          FileSize = file.Length,
                          DurationSeconds = 0,
                          Format = file.Extension.TrimStart('.').ToLowerInvariant(),
                          BitRate = 0,
                          FileHash = string.Empty
                      };
                  })
                  .OrderBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase)
                  .ToList();
    }
}
