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

    public async Task<AppSettings> LoadAsync()
    {
        var path = SettingsPath;
        if (!File.Exists(path))
        {
            return new AppSettings();
        }

        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<AppSettings>(stream, JsonOptions).ConfigureAwait(false) ?? new AppSettings();
    }

    public void SaveSync(AppSettings settings)
    {
        var path = SettingsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(settings, JsonOptions));
    }

    public async Task SaveAsync(AppSettings settings)
    {
        var path = SettingsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(settings, JsonOptions)).ConfigureAwait(false);
    }
}
