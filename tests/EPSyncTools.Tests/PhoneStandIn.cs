/*
 * Runs the AndroidDevice program with dotnet as a child process, giving it a fresh temporary
 * storage folder and a loopback port, and queues each line it prints so tests can wait for
 * specific output. The constructor returns only after a line containing "listening" appears, so a
 * client can connect straight away. PairAsync goes through the same two pairing steps as the
 * desktop program, reading the code from the console between them. Dispose kills the process
 * before deleting its storage.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using EPSyncTools.Core.Services;
using EPSyncTools.Desktop.Services;

namespace EPSyncTools.Tests;

/// <summary>
/// Starts stubs/AndroidDevice as its own process on a free loopback port and reads its console,
/// where the pairing codes appear.
/// </summary>
public sealed class PhoneStandIn : IDisposable
{
    private readonly Process process;
    /// <summary>
    /// Filled from the output event thread and drained by NextLine on the test thread.
    /// </summary>
    private readonly BlockingCollection<string> lines = new();

    public PhoneStandIn(bool legacy = false)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        // Storage and Port are auto-property initializers, which run before the constructor body,
        // so both already hold values here.
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "AndroidDevice.dll"), "--storage", Storage, "--port", Port.ToString() })
        {
            start.ArgumentList.Add(arg);
        }

        if (legacy)
        {
            start.ArgumentList.Add("--legacy");
        }

        process = Process.Start(start)!;
        // A null Data marks the end of the output stream and is not queued.
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) lines.Add(e.Data); };
        process.BeginOutputReadLine();
        NextLine("listening");
    }

    public string Storage { get; } = Directory.CreateTempSubdirectory("phone-").FullName;

    public int Port { get; } = FreePort();

    public static int FreePort()
    {
        // Port 0 makes the system choose an unused port; the listener is stopped at once so the
        // child process can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public string NextLine(string containing)
    {
        // Lines that do not match are taken and dropped, and each wait allows 30 seconds for the
        // next line.
        while (lines.TryTake(out var line, TimeSpan.FromSeconds(30)))
        {
            if (line.Contains(containing))
            {
                return line;
            }
        }

        throw new TimeoutException("The phone stand-in printed no line with " + containing);
    }

    /// <summary>Pairs a new client as the program does: connect, then the code from the console.</summary>
    public async Task<ApiClient> PairAsync()
    {
        var client = new ApiClient();
        var discovery = new DeviceDiscoveryService(client);
        var result = await discovery.ConnectAsync("127.0.0.1", Port);
        // Keeps the last six characters, so a line ending in "code 123456" gives "123456".
        var code = NextLine("code ")[^6..];
        await discovery.VerifyAndCompleteConnectionAsync(result.RequestId, code);
        return client;
    }

    public void Dispose()
    {
        process.Kill();
        process.Dispose();
        Directory.Delete(Storage, true);
    }
}
