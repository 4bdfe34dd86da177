/*
 * Turns a failed HTTP response into an ApiClientException. Create first tries to read the body as
 * a problem-details JSON object. It then picks a localized user message from the status code
 * alone, and stores the parsed title, detail and trace id next to the unchanged raw body. When the
 * body is empty or can't be read as such an object, the problem fields stay null, but the
 * exception is still built.
 */
using System.Net;
using System.Text.Json;

namespace Dranotra.FENRAZO.AdminCenter.Infrastructure;

internal static class ApiErrorFactory
{
    public static ApiClientException Create(
        string operation,
        string endpoint,
        HttpStatusCode statusCode,
        string? body)
    {
        var problem = TryParseProblemDetails(body);

        var userMessage = BuildUserMessage(statusCode, problem?.Title, problem?.Detail);

        string? resolvedTraceId = problem?.TraceId;

        return new ApiClientException(
            operation: operation,
            endpoint: endpoint,
            statusCode: statusCode,
            userMessage: userMessage,
            problemTitle: problem?.Title,
            problemDetail: problem?.Detail,
            traceId: resolvedTraceId,
            rawResponse: body);
    }

    private static string BuildUserMessage(HttpStatusCode statusCode, string? title, string? detail)
    {
        // Only the status code chooses the text. For example, 404 gives "Risorsa non trovata.",
        // and any code not listed, such as 418, falls to the generic message.
        return statusCode switch
        {
            HttpStatusCode.BadRequest => "La richiesta non è valida.",
            HttpStatusCode.Unauthorized => "Autenticazione non riuscita. Verificare certificato e credenziali.",
            HttpStatusCode.Forbidden => "Operazione non autorizzata per l'utente o il certificato corrente.",
            HttpStatusCode.NotFound => "Risorsa non trovata.",
            HttpStatusCode.Conflict => "Operazione in conflitto con lo stato attuale.",
            HttpStatusCode.TooManyRequests => "Troppe richieste in poco tempo. Riprovare tra qualche secondo.",
            HttpStatusCode.InternalServerError
                or HttpStatusCode.BadGateway
                or HttpStatusCode.ServiceUnavailable
                or HttpStatusCode.GatewayTimeout => "Il servizio ha restituito un errore temporaneo.",
            _ => "Errore durante la chiamata al servizio."
        };
    }

    private static ParsedProblemDetails? TryParseProblemDetails(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;

        // Se la response non è JSON, non è un problem api
        // in questo caso non è un problem details valido per cui 
        // ritorniamo null.
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            string? title = root.TryGetProperty("title", out var titleEl) ? titleEl.GetString() : null;
            string? detail = root.TryGetProperty("detail", out var detailEl) ? detailEl.GetString() : null;

            // A top-level traceId wins, and extensions.traceId is read only when it is absent.
            // When neither exists, the id is null.
            string? traceId =
                root.TryGetProperty("traceId", out var traceIdEl)
                    ? traceIdEl.GetString()
                    : root.TryGetProperty("extensions", out var extEl) && extEl.TryGetProperty("traceId", out var extTraceIdEl)
                        ? extTraceIdEl.GetString()
                        : null;

            return new ParsedProblemDetails(title, detail, traceId);
        }
        catch
        {
            // This is also reached for valid JSON that can't be used. A root that is not an object
            // makes TryGetProperty throw, and a non-string title, detail or traceId makes
            // GetString throw. So {"title":5} discards every field, not just the title.
            return null;
        }
    }
}

internal sealed record ParsedProblemDetails(
    string? Title,
    string? Detail,
    string? TraceId);
