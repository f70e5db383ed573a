/*
 * Sets up the WPF application at startup: it publishes the localization singleton as the "Loc"
 * resource and picks the interface language from saved settings or the system UI culture. It also
 * routes the service layer's non-UI strings through the same localization lookup. It then hooks
 * the dispatcher, AppDomain and unobserved-task exception events so that each one is appended to a
 * crash log under the user's application-data folder. Only dispatcher exceptions also show a
 * message box and are marked handled.
 */
using EPSyncTools.Core.Services;
using EPSyncTools.Desktop.Services;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace EPSyncTools.Desktop;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        Resources["Loc"] = LocalizationService.Instance;
        RestoreSavedLanguage();
        base.OnStartup(e);
        // 把客户端服务里不依赖 WPF UI 的提示文案，接到当前界面语言
        StringProvider.Initialize(key => LocalizationService.Instance[key]);
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            LogCrash(args.ExceptionObject as Exception, "AppDomain");
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            LogCrash(args.Exception, "Task");
            // The task exception is marked observed only after it has been written to the log.
            args.SetObserved();
        };
    }

    /// <summary>
    /// 启动时恢复上次界面语言；没有保存过时跟随系统文化（中文系统用简体/繁体，其余用英文）。
    /// </summary>
    private static void RestoreSavedLanguage()
    {
        var saved = string.Empty;
        try
        {
            saved = new AppSettingsService().LoadSync().Language;
        }
        catch
        {
            // 设置读取失败时使用系统语言推断
        }

        // Only these three codes are honored; an empty or unknown value, including when loading
        // threw and saved stayed empty, falls through to culture detection.
        if (saved is "en" or "zh-CN" or "zh-TW")
        {
            LocalizationService.SetLanguage(saved);
            return;
        }

        var culture = CultureInfo.CurrentUICulture;
        if (culture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            var lower = culture.Name.ToLowerInvariant();
            // For example, "zh-HK" lowercases to "zh-hk", which contains "hk", so it maps to
            // zh-TW, while "zh-Hans-CN" contains none of the markers and maps to zh-CN.
            var traditional = lower.Contains("tw") || lower.Contains("hk") || lower.Contains("mo") || lower.Contains("hant");
            LocalizationService.SetLanguage(traditional ? "zh-TW" : "zh-CN");
        }
        else
        {
            LocalizationService.SetLanguage("en");
        }
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        LogCrash(e.Exception, "Dispatcher");
        MessageBox.Show(StringProvider.Get("Crash_Message", e.Exception.Message),
            StringProvider.Get("Crash_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the application running after the message box
        // instead of letting it terminate.
        e.Handled = true;
    }

    private static void LogCrash(Exception? ex, string source)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EPSyncTools");
            Directory.CreateDirectory(dir);
            // Each entry holds a timestamp, the source tag and the exception's full text, followed
            // by a 60-dash separator; a null exception leaves the text after the tag empty.
            File.AppendAllText(Path.Combine(dir, "crash.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{source}] {ex}{Environment.NewLine}{new string('-', 60)}{Environment.NewLine}");
        }
        catch
        {
            // 日志写入失败不影响主流程
        }
    }
}
