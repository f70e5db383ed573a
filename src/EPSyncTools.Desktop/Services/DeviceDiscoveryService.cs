using EPSyncTools.Core.Models;
using EPSyncTools.Core.Services;

namespace EPSyncTools.Desktop.Services;

/// <summary>
/// Outcome of a connection attempt: a pairing request waiting for the phone's code, or a rejection
/// with the phone's reason; a phone that did not answer gives neither verification nor reason.
/// </summary>
public sealed record DeviceConnectResult(bool RequiresVerification, string RequestId, ConnectedDevice? Device, string? RejectReason);

/// <summary>
/// Pairs the ApiClient with a phone: ping and pairing request, then the code check that hands the
/// phone's token to the client.
/// </summary>
public sealed class DeviceDiscoveryService
{
    private readonly ApiClient apiClient;
    private ConnectedDevice? pendingDevice;

    public DeviceDiscoveryService(ApiClient apiClient)
    {
        this.apiClient = apiClient;
    }

    public ConnectedDevice? ConnectedDevice { get; private set; }

    public async Task<DeviceConnectResult> ConnectAsync(string ip, int port)
    {
        apiClient.BaseUrl = $"http://{ip}:{port}";
        try
        {
            var ping = await apiClient.PingAsync().ConfigureAwait(false);
            if (ping is null)
            {
                return new DeviceConnectResult(false, string.Empty, null, null);
            }

            var device = new ConnectedDevice(ip, port, ping.DeviceName, ping.Version, ping.TotalStorage, ping.FreeStorage);
            var request = await apiClient.RequestConnectionAsync().ConfigureAwait(false);
            if (request?.Status != "pending")
            {
                return new DeviceConnectResult(false, string.Empty, device, request?.Reason);
            }

            pendingDevice = device;
            return new DeviceConnectResult(true, request.RequestId, device, null);
        }
        catch (Exception)
        {
            // Nothing answered at this address, or not as a phone does.
            return new DeviceConnectResult(false, string.Empty, null, null);
        }
    }

    public async Task<ConnectVerifyResponse> VerifyAndCompleteConnectionAsync(string requestId, string code)
    {
        var response = await apiClient.VerifyConnectionAsync(new ConnectVerifyRequest { RequestId = requestId, Code = code })
            .ConfigureAwait(false) ?? new ConnectVerifyResponse();
        if (response.Status == "approved")
        {
            apiClient.SetAuthToken(response.Token);
            ConnectedDevice = pendingDevice;
        }

        return response;
    }

    /// <summary>Tells the phone that this PC leaves; the token stays until Disconnect.</summary>
    public Task DisconnectAsync(CancellationToken ct = default) => apiClient.DisconnectAsync(ct);

    public void Disconnect()
    {
        apiClient.SetAuthToken(null);
        ConnectedDevice = null;
    }
}
