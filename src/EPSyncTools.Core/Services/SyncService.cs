/*
 * Checks locally that the XML file exists, then passes it to ApiClient for upload and returns that
 * call's boolean result.
 */
using EPSyncTools.Core.Models;

namespace EPSyncTools.Core.Services;

public sealed class SyncService
{
    private readonly ApiClient apiClient;

    public SyncService(ApiClient apiClient)
    {
        this.apiClient = apiClient;
    }

    public async Task<bool> PushItunesLibraryXmlAsync(string xmlFilePath, CancellationToken cancellationToken = default)
    {
        // A blank or missing path throws here, before any request is made.
        if (string.IsNullOrWhiteSpace(xmlFilePath) || !File.Exists(xmlFilePath))
            throw new FileNotFoundException("iTunes Library.xml not found: " + xmlFilePath, xmlFilePath);

        return await apiClient.UploadItunesLibraryXmlAsync(xmlFilePath, cancellationToken).ConfigureAwait(false);
    }
}
