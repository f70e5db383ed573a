namespace EPSyncTools.Desktop.Services;

/// <summary>
/// What the program remembers between runs; the defaults are the first-run values.
/// </summary>
public sealed class AppSettings
{
    public string LastIpAddress { get; set; } = "192.168.";
    public List<string> RecentConnections { get; set; } = [];
    public string ItunesFolderPath { get; set; } = string.Empty;
    public string MusicFolderPath { get; set; } = string.Empty;
    public string ItunesLibraryXmlPath { get; set; } = string.Empty;
    public string LastSelectedWorkspace { get; set; } = "itunes";
    public string Language { get; set; } = string.Empty;
}
