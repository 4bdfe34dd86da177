/*
 * Exception that carries the context of a failed service call: the operation, the endpoint, the
 * HTTP status, the parsed problem fields and the raw body. The user-facing text also becomes
 * Message through the base constructor.
 */
using System.Net;

namespace Dranotra.FENRAZO.AdminCenter.Infrastructure;

internal sealed class ApiClientException : Exception
{
    public HttpStatusCode StatusCode { get; }

    public string Operation { get; }

    public string Endpoint { get; }

    public string? ProblemTitle { get; }

    public string? ProblemDetail { get; }

    public string? TraceId { get; }

    public string? RawResponse { get; }

    public string UserMessage { get; }

    /// <summary>
    /// Gives the number followed by the enum name, e.g. 404 gives "404 NotFound". A code with no
    /// enum name, such as 499, gives "499 499".
    /// </summary>
    public string StatusCodeText => $"{(int)StatusCode} {StatusCode}";

    public ApiClientException(
        string operation,
        string endpoint,
        HttpStatusCode statusCode,
        string userMessage,
        string? problemTitle = null,
        string? problemDetail = null,
        string? traceId = null,
        string? rawResponse = null)
        : base(userMessage)
    {
        Operation = operation;
        Endpoint = endpoint;
        StatusCode = statusCode;
        UserMessage = userMessage;
        ProblemTitle = problemTitle;
        ProblemDetail = problemDetail;
        TraceId = traceId;
        RawResponse = rawResponse;
    }
}
