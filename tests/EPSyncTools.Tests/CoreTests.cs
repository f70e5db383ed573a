/*
 * Tests the Core library's folder scan, folder tree, file-list rows, sync summary and size text.
 * Each test writes its files into its own temporary folder. A TrackItem is built from a relative
 * path, with Title and Format taken from the file name, and the asserts compare tuples and
 * sequences so that several values are checked at once.
 */
using EPSyncTools.Core;
using EPSyncTools.Core.Models;
using EPSyncTools.Core.Services;

namespace EPSyncTools.Tests;

public sealed class CoreTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so each test gets its own folder, and
    /// Dispose removes that folder with all its contents.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("library-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Files are filled with zero bytes; only their names, folders and lengths matter to the scan.
    /// </summary>
    private string WriteFile(string relativePath, int size)
    {
        var path = Path.Combine(root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[size]);
        return path;
    }

    /// <summary>
    /// For example, "Rock/Live/a.mp3" gives Title "a" and Format "mp3", and "README" gives an empty
    /// Format; every other field is empty or zero.
    /// </summary>
    private static TrackItem Track(string relativePath, long size = 0, SyncAction action = SyncAction.Unknown, string filePath = "")
        => new(new MusicTrack
        {
            Id = "", Title = Path.GetFileNameWithoutExtension(relativePath), Artist = "", Album = "", FilePath = filePath,
            RelativePath = relativePath, FileSize = size, DurationSeconds = 0, Format = Path.GetExtension(relativePath).TrimStart('.'),
            BitRate = 0, FileHash = ""
        }, action);

    [Fact]
    public void FolderScanFindsAudioFilesAndEveryFolder()
    {
        WriteFile("Rock/Live/a.MP3", 10);
        WriteFile("Rock/b.flac", 20);
        WriteFile("top.ogg", 30);
        WriteFile("notes.txt", 1);
        WriteFile("Pop/cover.jpg", 1);
        Directory.CreateDirectory(Path.Combine(root, "Empty"));

        // The scan is expected to skip the .txt and .jpg files, list root files before those in
        // subfolders, use '/' in relative paths, and lowercase ".MP3" to Format "mp3".
        var tracks = MusicLibraryService.QuickEnumerate(root);

        Assert.Equal(["top.ogg", "Rock/b.flac", "Rock/Live/a.MP3"], tracks.Select(t => t.RelativePath));
        var live = tracks.Single(t => t.Title == "a");
        Assert.Equal(("mp3", 10L, Path.Combine(root, "Rock", "Live", "a.MP3")), (live.Format, live.FileSize, live.FilePath));
        // Folders are listed even without audio ("Pop") or without any files ("Empty"), and a
        // missing root gives an empty list rather than an exception.
        Assert.Equal(["Empty", "Pop", "Rock", "Rock/Live"], MusicLibraryService.EnumerateDirectoryPaths(root));
        Assert.Empty(MusicLibraryService.QuickEnumerate(Path.Combine(root, "missing")));
    }

    [Fact]
    public void DirectoryTreeHoldsRootFoldersAndEmptyFolders()
    {
        // The "Empty" folder comes only from the folder list passed in, and c.mp3 at the root adds
        // no folder.
        var tree = SyncFileNode.BuildDirectoryTree(
            [Track("Rock/Live/a.mp3"), Track("Pop/b.mp3"), Track("c.mp3")], "/music", ["Empty", "Rock"]);

        var rootNode = Assert.Single(tree);
        Assert.Equal(("/music", "", 0, true), (rootNode.Name, rootNode.RelativePath, rootNode.Depth, rootNode.StartExpanded));
        Assert.Equal(["Empty", "Pop", "Rock"], rootNode.Children.Select(n => n.Name));
        Assert.Empty(rootNode.Children[0].Children);
        var live = Assert.Single(rootNode.Children[2].Children);
        Assert.Equal(("Rock/Live", 2, false), (live.RelativePath, live.Depth, live.StartExpanded));

        // A folder not yet loaded holds a placeholder that the view shows as empty text.
        live.EnsurePlaceholder();
        Assert.False(live.AreChildrenLoaded);
        Assert.Equal("", live.Children[0].DisplayText);
        rootNode.DisplayName = "iTunes";
        Assert.Equal("iTunes", rootNode.DisplayText);
    }

    [Fact]
    public void FileListRowsShowTrackAndFolderValues()
    {
        var item = Track("Rock/song.mp3", 2048, SyncAction.Upload, WriteFile("Rock/song.mp3", 1));
        var row = FileListItem.FromTrackItem(item);

        // The size shown is the track's FileSize of 2048 bytes, not the 1-byte file on disk, while
        // the date is read from that file.
        Assert.Equal(("song.mp3", "MP3", "2.0 KB", false), (row.Name, row.TypeDisplay, row.SizeDisplay, row.IsDirectory));
        Assert.Equal(File.GetLastWriteTime(item.Track.FilePath).ToString("yyyy-MM-dd HH:mm"), row.DateDisplay);
        Assert.Equal(("TrackStatus_PendingUpload", "IconToSync"), (row.StatusDisplay, row.StatusIconKey));

        // The row follows its track's selection and status.
        item.IsSelected = true;
        item.Action = SyncAction.Failed;
        Assert.Equal((true, "TrackStatus_Failed", "IconSyncErr"), (row.IsSelected, row.StatusDisplay, row.StatusIconKey));

        var folder = FileListItem.FromFolder(new SyncFileNode("Rock", "Rock", true), null);
        Assert.Equal((true, "FileType_Folder", "", null), (folder.IsDirectory, folder.TypeDisplay, folder.SizeDisplay, folder.IsSelected));
        Assert.Equal("FileType_File", FileListItem.FromTrackItem(Track("README")).TypeDisplay);
    }

    [Fact]
    public void SummaryCountsActionsAndSizesOnlyUploadsAndUpdates()
    {
        var summary = SyncSummary.FromTracks(
        [
            Track("a.mp3", 300, SyncAction.Upload), Track("b.mp3", 200, SyncAction.Update), Track("c.mp3", 7, SyncAction.Delete),
            Track("d.mp3", 7, SyncAction.Skip), Track("e.mp3", 7, SyncAction.Conflict), Track("f.mp3", 7)
        ]);

        // The total size is 300 + 200 = 500, from the Upload and Update tracks only; the 7-byte
        // tracks with other actions add nothing to it.
        Assert.Equal(new SyncSummary(1, 1, 1, 1, 1, 500), summary);
    }

    /// <summary>
    /// 57,147,392 / 1024 = 55,808, and 55,808 / 1024 = 54.5, so the result is "54.5 MB". 5 &lt;&lt;
    /// 50 is 5 × 1024⁵, and four divisions leave 5120, which stays in TB because that is the last
    /// unit.
    /// </summary>
    [Theory]
    [InlineData(1023, "1023 B")]
    [InlineData(1024, "1.0 KB")]
    [InlineData(57_147_392, "54.5 MB")]
    [InlineData(5L << 50, "5120.0 TB")]
    public void FormatSizeUsesOneDecimalAboveBytes(long bytes, string expected)
        => Assert.Equal(expected, Formatters.FormatSize(bytes));
}
