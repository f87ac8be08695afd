/*
 * An exception that keeps an HTTP status code beside its message.
 */
using System.Net;

namespace Zenvador.Core.Archive;

public sealed class S3Exception(HttpStatusCode status, string message) : Exception(message)
{
    public HttpStatusCode Status { get; } = status;
}
