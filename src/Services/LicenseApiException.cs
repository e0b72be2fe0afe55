/*
 * Exception for failed licensing API calls that keeps the HTTP status code alongside the message,
 * optionally wrapping the exception that caused it.
 */
using System.Net;

namespace Quotation_Generator.Services;

internal sealed class LicenseApiException : Exception
{
    public HttpStatusCode StatusCode { get; }

    public LicenseApiException(HttpStatusCode statusCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
    }

    public LicenseApiException(HttpStatusCode statusCode, string message, Exception innerException)
        : base(message, innerException)
    {
        StatusCode = statusCode;
    }
}
