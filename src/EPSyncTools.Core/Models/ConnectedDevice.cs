namespace EPSyncTools.Core.Models
{
    /// <summary>
    /// Информация о подключённом desktop-сервере.
    /// </summary>
    public sealed record ConnectedDevice(
        string IpAddress,
        int Port,
        string DeviceName,
        string Version,
        long TotalStorage,
        long FreeStorage)
    {
        /// <summary>
        /// Базовый URL сервера.
        /// </summary>
        public string BaseUrl => $"http://{IpAddress}:{Port}";
    }
}
