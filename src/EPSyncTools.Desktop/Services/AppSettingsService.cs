using System.IO;
using System.Text.Json;

namespace EPSyncTools.Desktop.Services;

/// <summary>
/// Reads and writes the settings as JSON at ApplicationData/EPSyncTools/settings.json; without a
/// file the first-run values are returned.
/// </summary>
public sealed class AppSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EPSyncTools", "settings.json");

    public AppSettings LoadSync()
    {
        var path = SettingsPath;
        return File.Exists(path)
            ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions) ?? new AppSettings()
            : new AppSettings();
    }

    public Task<AppSettings> LoadAsync() => Task.FromResult(LoadSync());

    public void SaveSync(AppSettings settings)
    {
        var path = SettingsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(settings, JsonOptions));
    }

    /// <summary>
    /// Writes at once, so that saves land in the order they were made: the file is small, and a
    /// save that overlapped an earlier one would be lost.
    /// </summary>
    public Task SaveAsync(AppSettings settings)
    {
        SaveSync(settings);
        return Task.CompletedTask;
    }
}
