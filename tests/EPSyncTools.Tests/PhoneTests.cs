/*
 * xUnit tests that run the desktop services against a PhoneStandIn process. Each test gets its own
 * phone and PC folder, because xUnit creates a new instance of the class per test and disposes it
 * afterwards. The tests cover code-verified pairing, a port where nothing listens, pushing an
 * iTunes library XML, the exists and upload calls with their skip, rename and overwrite outcomes,
 * and a phone started in legacy mode.
 */
using System.Net;
using EPSyncTools.Core.Models;
using EPSyncTools.Core.Services;
using EPSyncTools.Desktop.Services;

namespace EPSyncTools.Tests;

public sealed class PhoneTests : IDisposable
{
    private readonly PhoneStandIn phone = new();
    private readonly string folder = Directory.CreateTempSubdirectory("pc-").FullName;

    public void Dispose()
    {
        phone.Dispose();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Writes the file with a chosen modification time, then returns the single MusicTrack that
    /// QuickEnumerate reports for that relative path; Single throws if there is not exactly one.
    /// </summary>
    private MusicTrack WriteTrack(string relativePath, string content, DateTime modifiedUtc)
    {
        var path = Path.Combine(folder, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        File.SetLastWriteTimeUtc(path, modifiedUtc);
        return MusicLibraryService.QuickEnumerate(folder).Single(t => t.RelativePath == relativePath);
    }

    [Fact]
    public async Task ConnectVerifiesTheCodeBeforeThePhoneAcceptsCalls()
    {
        using var client = new ApiClient();
        var discovery = new DeviceDiscoveryService(client);

        var result = await discovery.ConnectAsync("127.0.0.1", phone.Port);
        Assert.True(result.RequiresVerification);
        Assert.Equal("Android phone (stand-in)", result.Device?.DeviceName);
        Assert.NotEmpty(result.RequestId);
        var code = phone.NextLine("code ")[^6..];

        // Picks a six-digit code that is sure to differ from the real one.
        var wrong = await discovery.VerifyAndCompleteConnectionAsync(result.RequestId, code == "000000" ? "111111" : "000000");
        Assert.Equal(("rejected", "code_mismatch"), (wrong.Status, wrong.Reason));
        Assert.Null(discovery.ConnectedDevice);
        // A rejected code leaves the client without an accepted token, so calls to the phone fail
        // with ConsentDeniedException.
        await Assert.ThrowsAsync<ConsentDeniedException>(() => client.NotifySyncCompleteAsync());

        var right = await discovery.VerifyAndCompleteConnectionAsync(result.RequestId, code);
        Assert.Equal("approved", right.Status);
        Assert.Equal(phone.Port, discovery.ConnectedDevice?.Port);
        Assert.True(await client.NotifySyncCompleteAsync());

        // After a disconnect the phone no longer accepts the token.
        await discovery.DisconnectAsync();
        await Assert.ThrowsAsync<ConsentDeniedException>(() => client.NotifySyncCompleteAsync());
    }

    [Fact]
    public async Task ConnectToASilentPortGivesNoVerificationAndNoReason()
    {
        using var client = new ApiClient();

        // FreePort returns a port that nothing listens on, so the connect gets no answer.
        var result = await new DeviceDiscoveryService(client).ConnectAsync("127.0.0.1", PhoneStandIn.FreePort());

        Assert.Equal((false, null, null), (result.RequiresVerification, result.Device, result.RejectReason));
    }

    [Fact]
    public async Task ItunesXmlReachesThePhone()
    {
        using var client = await phone.PairAsync();
        var sync = new SyncService(client);
        var xml = Path.Combine(folder, "Library.xml");
        File.WriteAllText(xml, "<plist version=\"1.0\"><dict/></plist>");

        Assert.True(await sync.PushItunesLibraryXmlAsync(xml));
        // The phone saves the upload under a fixed name in its storage, and its content must match
        // byte for byte.
        Assert.Equal(File.ReadAllText(xml), File.ReadAllText(Path.Combine(phone.Storage, "iTunes Library.xml")));

        // A missing file is refused before any call: the phone's log holds the one upload only.
        await Assert.ThrowsAsync<FileNotFoundException>(() => sync.PushItunesLibraryXmlAsync(Path.Combine(folder, "missing.xml")));
        // The captured log is written to LastAndroidSyncDebugLogPath, and exactly one line in it
        // may mention the itunes-library upload.
        await client.CaptureAndroidDebugLogAsync();
        Assert.Single(File.ReadAllLines(client.LastAndroidSyncDebugLogPath), line => line.Contains("itunes-library"));
    }

    [Fact]
    public async Task UploadStoresTheFileThatExistsThenReports()
    {
        using var client = await phone.PairAsync();
        // A fixed UTC time lets the reported ModifiedTime be compared as Unix milliseconds.
        var modified = new DateTime(2024, 3, 5, 14, 7, 0, DateTimeKind.Utc);
        var track = WriteTrack("Rock/a.mp3", "first", modified);

        Assert.False((await client.SyncExistsAsync(SyncModes.MusicCopy, track.RelativePath, default))!.Exists);
        var upload = await client.SyncUploadAsync(track, SyncModes.MusicCopy, true, null, default);
        Assert.Equal((true, false, false), (upload.Success, upload.Skipped, upload.Renamed));

        var exists = await client.SyncExistsAsync(SyncModes.MusicCopy, track.RelativePath, default);
        // "first" is 5 bytes long, so the phone reports a FileSize of 5.
        Assert.Equal((true, 5L, new DateTimeOffset(modified).ToUnixTimeMilliseconds()), (exists!.Exists, exists.FileSize, exists.ModifiedTime));
        Assert.Equal("first", File.ReadAllText(Path.Combine(phone.Storage, "music_copy", "Rock", "a.mp3")));

        // Without overwrite: the same size is skipped, a changed file is kept beside it.
        Assert.True((await client.SyncUploadAsync(track, SyncModes.MusicCopy, false, null, default)).Skipped);
        // Same timestamp but 7 bytes instead of 5, so without overwrite the phone stores it under
        // the next free name.
        var changed = WriteTrack("Rock/a.mp3", "second!", modified);
        var renamed = await client.SyncUploadAsync(changed, SyncModes.MusicCopy, false, null, default);
        Assert.Equal((true, true, "a (1).mp3"), (renamed.Success, renamed.Renamed, renamed.ActualName));
        Assert.Equal("second!", File.ReadAllText(Path.Combine(phone.Storage, "music_copy", "Rock", "a (1).mp3")));

        // With overwrite the file is replaced in place.
        Assert.False((await client.SyncUploadAsync(changed, SyncModes.MusicCopy, true, null, default)).Renamed);
        // The replaced file now holds the new content under its original name.
        Assert.Equal("second!", File.ReadAllText(Path.Combine(phone.Storage, "music_copy", "Rock", "a.mp3")));
    }

    [Fact]
    public async Task LegacyPhoneAnswersExistsWith404()
    {
        // A second, separate process with --legacy; the class's own phone keeps running on its own
        // port.
        using var legacy = new PhoneStandIn(legacy: true);
        using var client = await legacy.PairAsync();

        // The legacy phone has no exists endpoint, so the call throws an ApiException that carries
        // the 404 status.
        var error = await Assert.ThrowsAsync<ApiException>(() => client.SyncExistsAsync(SyncModes.MusicCopy, "a.mp3", default));
        Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
    }
}
