using System.Globalization;
using System.Resources;

namespace EPSyncTools.Desktop.Services;

/// <summary>
/// The program's texts from Resources/Strings*.resx in the chosen language ("en", "zh-CN",
/// "zh-TW"); a key without a text gives the key itself.
/// </summary>
public sealed class LocalizationService
{
    private static readonly ResourceManager Strings =
        new("EPSyncTools.Desktop.Resources.Strings", typeof(LocalizationService).Assembly);

    public static LocalizationService Instance { get; } = new();

    public CultureInfo CurrentCulture { get; private set; } = new("en");

    public string this[string key] => Strings.GetString(key, CurrentCulture) ?? key;

    public static void SetLanguage(string code) => Instance.CurrentCulture = new CultureInfo(code);
}
