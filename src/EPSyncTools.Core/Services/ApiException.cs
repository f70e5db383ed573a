using System.Net;

namespace EPSyncTools.Core.Services;

/// <summary>
/// A non-success answer of the phone; StatusCode tells the caller which (404 on the exists route
/// means a phone without it).
/// </summary>
public class ApiException(HttpStatusCode statusCode, string message) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}

/// <summary>
/// 403: the phone has not consented to this PC (no or an outdated pairing token).
/// </summary>
public sealed class ConsentDeniedException(string message) : ApiException(HttpStatusCode.Forbidden, message);
