/*
 * Error raised by the API client, carrying an HTTP status code.
 */
using System.Net;

namespace ZaldaLor.Analyzer.Cloud;

public sealed class ZaldaLorApiException(HttpStatusCode statusCode, string message) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}
