/*
 * Tests the desktop services that touch disk and resources: settings saved to and loaded from
 * ApplicationData, switching the language, and the resx texts for every key the code reads.
 * ApplicationData is redirected to a fresh temporary folder before each test. For each culture,
 * every key must have its own text whose placeholders match the number of arguments its callers
 * pass.
 */
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;
using EPSyncTools.Desktop.Services;

namespace EPSyncTools.Tests;

public sealed class DesktopServiceTests
{
    /// <summary>Keeps what the tests save and log out of the user's own ApplicationData.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryApplicationData()
        => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("appdata-").FullName);

    /// <summary>
    /// The redirect is repeated for each test, so the settings test always starts without a
    /// settings file.
    /// </summary>
    public DesktopServiceTests() => UseTemporaryApplicationData();

    [Fact]
    public async Task SettingsStartWithFirstRunValuesAndKeepWhatIsSaved()
    {
        var service = new AppSettingsService();
        // With no file present, LoadSync returns the AppSettings defaults.
        var first = service.LoadSync();
        Assert.Equal(("192.168.", "itunes", "", ""), (first.LastIpAddress, first.LastSelectedWorkspace, first.ItunesFolderPath, first.Language));
        Assert.Empty((await service.LoadAsync()).RecentConnections);

        await service.SaveAsync(new AppSettings { LastIpAddress = "10.0.0.7", RecentConnections = ["10.0.0.7", "10.0.0.8"], MusicFolderPath = "/music", LastSelectedWorkspace = "music", Language = "zh-TW" });
        var saved = await service.LoadAsync();
        Assert.Equal(("10.0.0.7", "/music", "music", "zh-TW"), (saved.LastIpAddress, saved.MusicFolderPath, saved.LastSelectedWorkspace, saved.Language));
        Assert.Equal(["10.0.0.7", "10.0.0.8"], saved.RecentConnections);
        Assert.True(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EPSyncTools", "settings.json")));

        service.SaveSync(new AppSettings { ItunesLibraryXmlPath = "/lib.xml" });
        var again = service.LoadSync();
        Assert.Equal(("/lib.xml", "192.168."), (again.ItunesLibraryXmlPath, again.LastIpAddress));
    }

    [Fact]
    public void LanguageSwitchChangesTheTextsAndAMissingKeyGivesTheKey()
    {
        // LocalizationService.Instance is shared static state; the test ends on "en", the value
        // CurrentCulture starts with, so the instance is left as it began.
        LocalizationService.SetLanguage("zh-CN");
        Assert.Equal(("zh-CN", "已断开连接"), (LocalizationService.Instance.CurrentCulture.Name, LocalizationService.Instance["Device_Disconnected"]));
        LocalizationService.SetLanguage("zh-TW");
        Assert.Equal("已中斷連線", LocalizationService.Instance["Device_Disconnected"]);
        LocalizationService.SetLanguage("en");
        Assert.Equal("Disconnected", LocalizationService.Instance["Device_Disconnected"]);
        Assert.Equal("No_Such_Key", LocalizationService.Instance["No_Such_Key"]);
    }

    /// <summary>Every key the code reads, with the number of arguments its callers pass.</summary>
    private const string Keys =
        "Api_EmptyResponse:0 Clipboard_Copied:0 Clipboard_TaskStatus:6 Conflict_SizeLabel:0 Crash_Message:1 Crash_Title:0 " +
        "Device_AndroidDevice:0 Device_ConnectFailed:0 Device_Connecting:0 Device_Disconnected:0 Device_NotConnected:0 " +
        "Device_Online:0 Device_StorageAfterConnect:0 Device_StorageFormat:2 Device_WaitingConnection:0 FileType_File:0 " +
        "FileType_Folder:0 FileType_RootDir:0 Heartbeat_Failed:0 Log_EntryFailed:2 Log_EntryRenamed:2 Log_EntrySkipped:1 " +
        "Log_EntryUploaded:1 Log_ErrorUpload:0 Log_Exists404:3 Log_OldAndroidUpload:4 Log_PulledDebug:1 " +
        "Log_SyncCompleteNotified:0 Log_SyncCompleteNotifyFailed:1 Log_TransferEnd:3 Log_TransferStart:2 Log_UploadDone:6 " +
        "Log_XmlUploadDone:4 Status_DirItems:1 Sync_FailedCount:1 Sync_PendingCount:1 Sync_SelectedCount:1 " +
        "Sync_SkippedCount:1 Sync_UploadedCount:1 TrackStatus_Conflict:0 TrackStatus_Failed:0 TrackStatus_NotCompared:0 " +
        "TrackStatus_PendingDelete:0 TrackStatus_PendingUpdate:0 TrackStatus_PendingUpload:0 TrackStatus_Synced:0 " +
        "TrackStatus_Syncing:0 Transfer_Checking:3 Transfer_Complete:3 Transfer_ConsentDenied:0 Transfer_Failed:1 " +
        "Transfer_NoFiles:0 Transfer_Stopped:0 Transfer_UploadFailed:4 Transfer_Uploading:3 Transfer_XmlNotConfirmed:0 " +
        "Verify_CodeExpired:0 Verify_CodeMismatch:0 Verify_Failed:0 Verify_Instruction:0 Verify_RequestExpired:0 " +
        "Verify_Verifying:0 Verify_Waiting:1 Workspace_Idle:0 Workspace_ItunesXmlDeviceRejected:0 Workspace_ItunesXmlIdle:0 " +
        "Workspace_ItunesXmlLabel:0 Workspace_ItunesXmlSending:0 Workspace_ItunesXmlSentFail:1 Workspace_ItunesXmlSentOk:0 " +
        "Workspace_NoFilesSelected:0 Workspace_SelectFolder:0 Workspace_SelectFolderDialog:1 Workspace_TotalFiles:1 " +
        "Workspace_iTunesLibrary:0 Workspace_UserMusic:0";

    [Theory]
    [InlineData("")]
    [InlineData("zh-CN")]
    [InlineData("zh-TW")]
    public void EveryKeyHasATextWithThePlaceholdersItsCallersFill(string culture)
    {
        // Culture "" is the invariant culture, which reads the neutral Strings.resx. Passing
        // tryParents false means a key missing from a translation gives null instead of the
        // English text, so each language is checked on its own.
        var texts = new ResourceManager("EPSyncTools.Desktop.Resources.Strings", typeof(LocalizationService).Assembly)
            .GetResourceSet(CultureInfo.GetCultureInfo(culture), true, false)!;

        foreach (var entry in Keys.Split(' '))
        {
            // Each entry reads "Key:count", e.g. "Verify_Waiting:1".
            var (key, count) = (entry.Split(':')[0], int.Parse(entry.Split(':')[1]));
            var text = texts.GetString(key);
            Assert.False(string.IsNullOrWhiteSpace(text), $"{culture} {key}");
            // Without arguments the text is shown as it is, so it must hold no placeholder
            // (Verify_Failed is also given one argument, which it may leave out).
            var args = Enumerable.Range(0, count).Select(i => (object)$"<arg{i}>").ToArray();
            var formatted = string.Format(text!, count == 0 ? ["<extra>"] : args);
            // Every argument must appear in the output. For example, a Verify_Waiting text without
            // "{0}" would drop "<arg0>" and fail here.
            Assert.All(args, arg => Assert.Contains((string)arg, formatted));
            // Any '{' is rejected, including an escaped "{{".
            Assert.True(count > 0 || !text!.Contains('{'), $"{culture} {key}");
        }
    }
}
