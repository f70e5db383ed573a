// The phone's stand-in. The Android app that EPSyncTools pairs with is a device that can't be had
// here, so this small ASP.NET Core server does its HTTP contract (routes under /api/v1) for real on
// a storage folder: pairing by a 6-digit code printed to the console, a bearer token, files kept as
// {mode}/{relativePath} with their modified time, and its request log served back.
// Start: dotnet run --project stubs/AndroidDevice -- --storage DIR [--port 8765] [--legacy]
using System.Collections.Concurrent;
using System.Text.Json;
using EPSyncTools.Core.Models;
using Microsoft.AspNetCore.Http.Features;

var app = EPSyncTools.AndroidDevice.PhoneServer.Build(args);
await app.StartAsync();
Console.WriteLine($"Phone stand-in listening on {string.Join(", ", app.Urls)}");
await app.WaitForShutdownAsync();

namespace EPSyncTools.AndroidDevice
{
    public static class PhoneServer
    {
        private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);

        /// <summary>
        /// --storage DIR (default ./phone-storage), --port N (default 8765), --legacy: a phone
        /// without the exists route, which then answers 404.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            string? Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
            var storage = Path.GetFullPath(Option("--storage") ?? "phone-storage");
            var port = int.Parse(Option("--port") ?? "8765");
            var legacy = args.Contains("--legacy");
            Directory.CreateDirectory(storage);

            var builder = WebApplication.CreateBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            // Music files are often larger than the server's default request limits.
            builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = null);
            builder.Services.Configure<FormOptions>(options => options.MultipartBodyLengthLimit = long.MaxValue);
            var app = builder.Build();

            var gate = new object();
            var requests = new Dictionary<string, (string Code, DateTime Created)>();
            string? token = null;
            string? pairedHost = null;
            var log = new ConcurrentQueue<string>();

            app.Use(async (context, next) =>
            {
                await next();
                var line = $"{DateTime.Now:HH:mm:ss} {context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}";
                log.Enqueue(line);
                Console.WriteLine(line);
            });

            // Inside the storage folder, or null for a path that leaves it.
            string? Resolve(string mode, string relativePath)
            {
                var full = Path.GetFullPath(Path.Combine(storage, mode, relativePath));
                return full.StartsWith(storage + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
            }

            var api = app.MapGroup("/api/v1");
            // Without the paired token the phone has not consented to this PC.
            var auth = api.MapGroup("").AddEndpointFilter(async (context, next) =>
                token is not null && context.HttpContext.Request.Headers.Authorization == "Bearer " + token
                    ? await next(context)
                    : Results.StatusCode(StatusCodes.Status403Forbidden));

            api.MapGet("/ping", () =>
            {
                var drive = new DriveInfo(storage);
                return new PingResponse
                {
                    DeviceName = "Android phone (stand-in)",
                    Version = "1.0.0",
                    TotalStorage = drive.TotalSize,
                    FreeStorage = drive.AvailableFreeSpace,
                    SupportedFormats = ["mp3", "flac", "wav", "m4a", "aac", "ogg", "opus"]
                };
            });

            api.MapPost("/connect/request", (HttpContext context) =>
            {
                var host = context.Connection.RemoteIpAddress?.ToString();
                lock (gate)
                {
                    if (token is not null && pairedHost != host)
                    {
                        return new ConnectRequestResponse { Status = "rejected", Reason = "busy", ConnectedHost = pairedHost };
                    }

                    var requestId = Guid.NewGuid().ToString("N");
                    var code = Random.Shared.Next(1_000_000).ToString("D6");
                    requests[requestId] = (code, DateTime.UtcNow);
                    Console.WriteLine($"Pairing request from {host}: code {code}");
                    return new ConnectRequestResponse { Status = "pending", RequestId = requestId };
                }
            });

            api.MapPost("/connect/verify", (ConnectVerifyRequest body, HttpContext context) =>
            {
                lock (gate)
                {
                    if (!requests.TryGetValue(body.RequestId, out var pending))
                    {
                        return new ConnectVerifyResponse { Status = "rejected", Reason = "invalid_request_id" };
                    }

                    if (DateTime.UtcNow - pending.Created > CodeLifetime)
                    {
                        requests.Remove(body.RequestId);
                        return new ConnectVerifyResponse { Status = "rejected", Reason = "expired" };
                    }

                    if (pending.Code != body.Code)
                    {
                        return new ConnectVerifyResponse { Status = "rejected", Reason = "code_mismatch" };
                    }

                    requests.Remove(body.RequestId);
                    token = Guid.NewGuid().ToString("N");
                    pairedHost = context.Connection.RemoteIpAddress?.ToString();
                    return new ConnectVerifyResponse { Status = "approved", Token = token };
                }
            });

            auth.MapPost("/connect/disconnect", () =>
            {
                lock (gate)
                {
                    token = null;
                    pairedHost = null;
                }
            });

            if (!legacy)
            {
                auth.MapGet("/sync/exists", (string mode, string path) =>
                {
                    var file = Resolve(mode, path);
                    if (file is null)
                    {
                        return Results.BadRequest();
                    }

                    var info = new FileInfo(file);
                    return Results.Ok(info.Exists
                        ? new SyncExistsResponse
                        {
                            Exists = true,
                            FileSize = info.Length,
                            ModifiedTime = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds()
                        }
                        : new SyncExistsResponse());
                });
            }

            auth.MapPost("/sync/upload", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                var metadata = JsonSerializer.Deserialize<SyncUploadMetadata>(form["metadata"].ToString());
                var file = form.Files["file"];
                var target = metadata is null ? null : Resolve(metadata.Mode, metadata.RelativePath);
                if (metadata is null || file is null || target is null)
                {
                    return Results.BadRequest();
                }

                var renamed = false;
                if (File.Exists(target) && !metadata.Overwrite)
                {
                    if (new FileInfo(target).Length == file.Length)
                    {
                        return Results.Ok(new SyncUploadResponse { Success = true, Skipped = true, RelativePath = metadata.RelativePath });
                    }

                    target = FreeName(target);
                    renamed = true;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await using (var stream = File.Create(target))
                {
                    await file.CopyToAsync(stream);
                }

                File.SetLastWriteTimeUtc(target, DateTimeOffset.FromUnixTimeMilliseconds(metadata.FileModifiedTime).UtcDateTime);
                var name = Path.GetFileName(target);
                return Results.Ok(new SyncUploadResponse
                {
                    Success = true,
                    RelativePath = Path.GetRelativePath(Path.Combine(storage, metadata.Mode), target).Replace('\\', '/'),
                    ResolvedName = name,
                    Renamed = renamed,
                    ActualName = renamed ? name : null
                });
            });

            auth.MapPost("/sync/itunes-library", async (HttpRequest request) =>
            {
                var file = (await request.ReadFormAsync()).Files["file"];
                if (file is null)
                {
                    return Results.BadRequest();
                }

                await using (var stream = File.Create(Path.Combine(storage, "iTunes Library.xml")))
                {
                    await file.CopyToAsync(stream);
                }

                return Results.Ok(new { success = true });
            });

            auth.MapPost("/sync/complete", () =>
            {
                Console.WriteLine("Sync complete");
                return new { success = true };
            });

            auth.MapGet("/debug/sync-log", () => string.Join('\n', log));

            return app;
        }

        /// <summary>"name (1).ext", "name (2).ext", ... : the first that is not taken.</summary>
        private static string FreeName(string path)
        {
            var dir = Path.GetDirectoryName(path)!;
            var stem = Path.GetFileNameWithoutExtension(path);
            var ext = Path.GetExtension(path);
            for (var n = 1; ; n++)
            {
                var candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
                if (!File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }
    }
}
