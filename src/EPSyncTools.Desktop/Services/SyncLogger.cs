using System.IO;

namespace EPSyncTools.Desktop.Services;

/// <summary>
/// Appends a transfer's lines to ApplicationData/EPSyncTools/logs/sync-yyyyMMdd.log. A log that
/// cannot be opened or written is skipped, so it never stops a transfer.
/// </summary>
public sealed class SyncLogger : IDisposable
{
    private readonly StreamWriter? writer;

    public SyncLogger()
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EPSyncTools", "logs");
            Directory.CreateDirectory(dir);
            // Shared, so that an XML send and a transfer can log at the same time.
            var stream = new FileStream(Path.Combine(dir, $"sync-{DateTime.Now:yyyyMMdd}.log"),
                FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            writer = new StreamWriter(stream) { AutoFlush = true };
        }
        catch
        {
            writer = null;
        }
    }

    public void LogInfo(string message) => Write("INFO", message);

    public void LogError(string title, string path, long size, string message)
        => Write("ERROR", $"{title} | {path} | {size} | {message}");

    private void Write(string level, string message)
    {
        try
        {
            writer?.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}");
        }
        catch
        {
            // 日志写入失败不影响传输
        }
    }

    public void Dispose() => writer?.Dispose();
}
