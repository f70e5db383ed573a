using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using EPSyncTools.Core.Models;

namespace EPSyncTools.Core.Services;

/// <summary>
/// Client of the phone's HTTP server (routes under /api/v1 of BaseUrl). Bodies are JSON by the
/// models' JsonPropertyName attributes; every request carries the bearer token of SetAuthToken.
/// 403 throws ConsentDeniedException, any other non-success answer ApiException.
/// </summary>
public sealed class ApiClient : IDisposable
{
    private static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// No client timeout: a long upload runs until it ends or the user stops it, since the
    /// cancellation of a timeout would read as the user's Stop.
    /// </summary>
    private readonly HttpClient httpClient = new() { Timeout = Timeout.InfiniteTimeSpan };
    private string? authToken;

    /// <summary>The phone's address, e.g. "http://192.168.1.20:8765".</summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>Where CaptureAndroidDebugLogAsync saved the phone's log last.</summary>
    public string LastAndroidSyncDebugLogPath { get; private set; } = string.Empty;

    public void SetAuthToken(string? token) => authToken = token;

    /// <summary>
    /// A phone that does not answer within PingTimeout counts as gone.
    /// </summary>
    public async Task<PingResponse?> PingAsync(CancellationToken ct = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(PingTimeout);
        return await SendAsync<PingResponse>(HttpMethod.Get, "/api/v1/ping", null, cts.Token).ConfigureAwait(false);
    }

    /// <summary>Asks the phone to pair; it shows a code and answers with the request id.</summary>
    public Task<ConnectRequestResponse?> RequestConnectionAsync(CancellationToken ct = default)
        => SendAsync<ConnectRequestResponse>(HttpMethod.Post, "/api/v1/connect/request", null, ct);

    public Task<ConnectVerifyResponse?> VerifyConnectionAsync(ConnectVerifyRequest request, CancellationToken ct = default)
        => SendAsync<ConnectVerifyResponse>(HttpMethod.Post, "/api/v1/connect/verify", JsonContent.Create(request), ct);

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Post, "/api/v1/connect/disconnect", null, ct).ConfigureAwait(false);
    }

    public Task<SyncExistsResponse?> SyncExistsAsync(string mode, string relativePath, CancellationToken ct)
        => SendAsync<SyncExistsResponse>(HttpMethod.Get,
            $"/api/v1/sync/exists?mode={Uri.EscapeDataString(mode)}&path={Uri.EscapeDataString(relativePath)}", null, ct);

    /// <summary>
    /// Sends the track's metadata and its content (null: the file at FilePath). An empty answer
    /// gives a response that is neither a success nor carries an error.
    /// </summary>
    public async Task<SyncUploadResponse> SyncUploadAsync(MusicTrack track, string mode, bool overwrite, Stream? content, CancellationToken ct)
    {
        var metadata = new SyncUploadMetadata
        {
            Mode = mode,
            RelativePath = track.RelativePath,
            Title = track.Title,
            Artist = track.Artist,
            Album = track.Album,
            FileSize = track.FileSize,
            DurationSeconds = track.DurationSeconds,
            Format = track.Format,
            FileHash = track.FileHash,
            Overwrite = overwrite,
            FileModifiedTime = new DateTimeOffset(File.GetLastWriteTimeUtc(track.FilePath)).ToUnixTimeMilliseconds()
        };
        using var form = new MultipartFormDataContent
        {
            { JsonContent.Create(metadata), "metadata" },
            { new StreamContent(content ?? File.OpenRead(track.FilePath)), "file", Path.GetFileName(track.RelativePath) }
        };
        return await SendAsync<SyncUploadResponse>(HttpMethod.Post, "/api/v1/sync/upload", form, ct).ConfigureAwait(false)
            ?? new SyncUploadResponse();
    }

    public async Task<bool> UploadItunesLibraryXmlAsync(string xmlFilePath, CancellationToken ct)
    {
        using var form = new MultipartFormDataContent
        {
            { new StreamContent(File.OpenRead(xmlFilePath)), "file", Path.GetFileName(xmlFilePath) }
        };
        return await PostForSuccessAsync("/api/v1/sync/itunes-library", form, ct).ConfigureAwait(false);
    }

    public Task<bool> NotifySyncCompleteAsync(CancellationToken ct = default)
        => PostForSuccessAsync("/api/v1/sync/complete", null, ct);

    /// <summary>
    /// Saves the phone's request log under ApplicationData/EPSyncTools/logs.
    /// </summary>
    public async Task CaptureAndroidDebugLogAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/api/v1/debug/sync-log", null, ct).ConfigureAwait(false);
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EPSyncTools", "logs");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, $"android-sync-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        await File.WriteAllTextAsync(path, await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false), ct).ConfigureAwait(false);
        LastAndroidSyncDebugLogPath = path;
    }

    public void Dispose() => httpClient.Dispose();

    /// <summary>True only when the phone answers {"success": true}.</summary>
    private async Task<bool> PostForSuccessAsync(string path, HttpContent? content, CancellationToken ct)
        => (await SendAsync<SuccessResponse>(HttpMethod.Post, path, content, ct).ConfigureAwait(false))?.Success == true;

    private async Task<T?> SendAsync<T>(HttpMethod method, string path, HttpContent? content, CancellationToken ct)
    {
        using var response = await SendAsync(method, path, content, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(body) ? default : JsonSerializer.Deserialize<T>(body);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, BaseUrl + path) { Content = content };
        if (!string.IsNullOrEmpty(authToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken);
        }

        var response = await httpClient.SendAsync(request, ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        using (response)
        {
            var message = $"{(int)response.StatusCode} {response.ReasonPhrase} {await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false)}".Trim();
            throw response.StatusCode == HttpStatusCode.Forbidden
                ? new ConsentDeniedException(message)
                : new ApiException(response.StatusCode, message);
        }
    }

    private sealed record SuccessResponse([property: JsonPropertyName("success")] bool Success);
}
