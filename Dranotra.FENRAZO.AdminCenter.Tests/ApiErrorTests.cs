/*
 * Checks how API failures become exceptions and then dialogs. ApiErrorFactory.Create takes an
 * operation name, a URL, an HTTP status and an optional response body, and returns an exception.
 * Its user message depends only on the status, and its problem fields come from a JSON body when
 * there is one. The dialog service's ShowExceptionAsync turns such an exception, or any other,
 * into an error dialog. A private fake dialog service keeps the last dialog requested, so each
 * test runs the real ShowExceptionAsync and then inspects what it asked for.
 */
using System.Net;
using Dranotra.FENRAZO.AdminCenter.Infrastructure;
using Dranotra.FENRAZO.AdminCenter.Services;
using Xunit;

namespace Dranotra.FENRAZO.AdminCenter.Tests;

public class ApiErrorTests
{
    [Fact]
    public void Create_ReadsProblemDetailsAtTheRoot()
    {
        const string body = """{"title":"Licenza","detail":"Licenza scaduta","traceId":"trace-1"}""";

        // Title, detail and traceId sit at the top level of this JSON. The whole body is also kept
        // unchanged as RawResponse. The status text pairs the number with the enum name, so 404
        // reads "404 NotFound".
        var ex = ApiErrorFactory.Create("Recupero stato licenza", "Licenses('W00001')/status", HttpStatusCode.NotFound, body);

        // The user message follows the status, not the body: 404 gives the not-found text even
        // though the body carries its own detail.
        Assert.Equal("Risorsa non trovata.", ex.UserMessage);
        Assert.Equal("Licenza", ex.ProblemTitle);
        Assert.Equal("Licenza scaduta", ex.ProblemDetail);
        Assert.Equal("trace-1", ex.TraceId);
        Assert.Equal(body, ex.RawResponse);
        Assert.Equal("404 NotFound", ex.StatusCodeText);
        Assert.Equal("Recupero stato licenza", ex.Operation);
    }

    [Fact]
    public void Create_ReadsTheTraceIdUnderExtensions()
    {
        // Here traceId exists only inside an extensions object and is still found. A body without
        // detail leaves ProblemDetail null.
        var ex = ApiErrorFactory.Create("op", "url", HttpStatusCode.Conflict, """{"title":"T","extensions":{"traceId":"trace-2"}}""");

        Assert.Equal("T", ex.ProblemTitle);
        Assert.Null(ex.ProblemDetail);
        Assert.Equal("trace-2", ex.TraceId);
    }

    [Fact]
    public void Create_KeepsABodyThatIsNotJsonWithoutProblemDetails()
    {
        // An HTML body yields no problem fields but is still kept raw, and 503 maps to the
        // temporary-error text.
        var ex = ApiErrorFactory.Create("op", "url", HttpStatusCode.ServiceUnavailable, "<html>down</html>");

        Assert.Null(ex.ProblemTitle);
        Assert.Null(ex.TraceId);
        Assert.Equal("<html>down</html>", ex.RawResponse);
        Assert.Equal("Il servizio ha restituito un errore temporaneo.", ex.UserMessage);
    }

    /// <summary>
    /// Status 400, 401, 403 and 429 each have their own text, 504 shares the temporary-error text
    /// with 503, and 501 falls back to the generic text. A null body is accepted.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.BadRequest, "La richiesta non è valida.")]
    [InlineData(HttpStatusCode.Unauthorized, "Autenticazione non riuscita. Verificare certificato e credenziali.")]
    [InlineData(HttpStatusCode.Forbidden, "Operazione non autorizzata per l'utente o il certificato corrente.")]
    [InlineData(HttpStatusCode.TooManyRequests, "Troppe richieste in poco tempo. Riprovare tra qualche secondo.")]
    [InlineData(HttpStatusCode.GatewayTimeout, "Il servizio ha restituito un errore temporaneo.")]
    [InlineData(HttpStatusCode.NotImplemented, "Errore durante la chiamata al servizio.")]
    public void Create_MapsTheStatusCodeToTheUserMessage(HttpStatusCode status, string expected)
    {
        Assert.Equal(expected, ApiErrorFactory.Create("op", "url", status, null).UserMessage);
    }

    [Fact]
    public async Task ShowExceptionAsync_GivesAnApiErrorItsStructuredDialog()
    {
        // The fake records instead of showing, so the dialog that ShowExceptionAsync produces can
        // be inspected after the await.
        var dialog = new RecordingDialogService();
        var ex = ApiErrorFactory.Create("op", "url", HttpStatusCode.Forbidden, """{"title":"Accesso negato","detail":"Certificato revocato","traceId":"trace-3"}""");

        await dialog.ShowExceptionAsync("Attivazione database", ex);

        Assert.Equal("ErrorWithDetails", dialog.Kind);
        Assert.Equal("Attivazione database", dialog.Title);
        // With no message argument the dialog uses the generic failure text, and the caller's
        // title becomes the dialog title.
        Assert.Equal("L'operazione non è andata a buon fine.", dialog.Message);
        // The problem title and detail become the single detail row. The HTTP code and the traceId
        // become the info rows, in that order.
        var detail = Assert.Single(dialog.Details!);
        Assert.Equal(new DialogDetailItem("Accesso negato", false, "Certificato revocato"), detail);
        Assert.Equal([new DialogInfoItem("Codice HTTP", "403 Forbidden"), new DialogInfoItem("TraceId", "trace-3")], dialog.InfoItems!);
    }

    [Fact]
    public async Task ShowExceptionAsync_FallsBackToTheUserMessageWithoutProblemDetails()
    {
        var dialog = new RecordingDialogService();
        var ex = ApiErrorFactory.Create("op", "url", HttpStatusCode.NotFound, null);

        // The third argument replaces the generic message. Without problem details, the detail row
        // falls back to the heading "Errore API" with the user message, and only the HTTP code is
        // listed as info.
        await dialog.ShowExceptionAsync("Test connessione", ex, "Test non riuscito.");

        Assert.Equal("Test non riuscito.", dialog.Message);
        Assert.Equal(new DialogDetailItem("Errore API", false, "Risorsa non trovata."), Assert.Single(dialog.Details!));
        Assert.Equal(new DialogInfoItem("Codice HTTP", "404 NotFound"), Assert.Single(dialog.InfoItems!));
    }

    [Fact]
    public async Task ShowExceptionAsync_ShowsAnyOtherExceptionAsAPlainError()
    {
        var dialog = new RecordingDialogService();

        await dialog.ShowExceptionAsync("Attivazione database", new InvalidOperationException("Connessione persa"), "Attivazione non riuscita.");

        // A non-API exception gets a plain error dialog whose message is the caller's text and the
        // exception message on separate lines.
        Assert.Equal("Error", dialog.Kind);
        Assert.Equal("Attivazione non riuscita." + Environment.NewLine + "Connessione persa", dialog.Message);
    }

    /// <summary>
    /// Records the last dialog asked for.
    /// </summary>
    private sealed class RecordingDialogService : IDialogService
    {
        public string Kind { get; private set; } = string.Empty;
        public string Title { get; private set; } = string.Empty;
        public string Message { get; private set; } = string.Empty;
        public IReadOnlyList<DialogDetailItem>? Details { get; private set; }
        public IReadOnlyList<DialogInfoItem>? InfoItems { get; private set; }

        /// <summary>
        /// Every dialog method funnels here. The tuple assignment overwrites all five properties,
        /// so details or info items left by an earlier call are reset to null.
        /// </summary>
        private Task<bool> Record(string kind, string title, string message, IReadOnlyList<DialogDetailItem>? details = null, IReadOnlyList<DialogInfoItem>? infoItems = null)
        {
            (Kind, Title, Message, Details, InfoItems) = (kind, title, message, details, infoItems);
            // One completed Task<bool> of true serves both kinds of member: confirmations answer
            // yes, and the plain Task methods return it as a Task.
            return Task.FromResult(true);
        }

        public Task ShowInfoAsync(string title, string message) => Record("Info", title, message);
        public Task ShowWarningAsync(string title, string message) => Record("Warning", title, message);
        public Task ShowErrorAsync(string title, string message) => Record("Error", title, message);
        public Task ShowErrorWithDetailsAsync(string title, string message, IReadOnlyList<DialogDetailItem> details, IReadOnlyList<DialogInfoItem>? infoItems = null)
            => Record("ErrorWithDetails", title, message, details, infoItems);
        public Task<bool> ConfirmAsync(string title, string message) => Record("Confirm", title, message);
        public Task<bool> ConfirmWithInfoAsync(string title, string message, IReadOnlyList<DialogInfoItem> items) => Record("Confirm", title, message, null, items);
        public Task ShowInfoWithDetailsAsync(string title, string message, IReadOnlyList<DialogDetailItem> details) => Record("Info", title, message, details);
        public Task ShowWarningWithDetailsAsync(string title, string message, IReadOnlyList<DialogDetailItem> details) => Record("Warning", title, message, details);

        /// <summary>
        /// The interface's state members are implemented explicitly, since the interface's Kind
        /// would clash with the recorded string Kind. They return fixed values or the recorded
        /// ones, with null lists read as empty.
        /// </summary>
        bool IDialogService.IsVisible => false;
        string IDialogService.DialogTitle => Title;
        string IDialogService.DialogMessage => Message;
        DialogKind IDialogService.Kind => DialogKind.Information;
        bool IDialogService.IsConfirmation => false;
        IReadOnlyList<DialogDetailItem> IDialogService.Details => Details ?? [];
        bool IDialogService.HasDetails => Details is { Count: > 0 };
        IReadOnlyList<DialogInfoItem> IDialogService.InfoItems => InfoItems ?? [];
        bool IDialogService.HasInfoItems => InfoItems is { Count: > 0 };
        public void Confirm() { }
        public void Cancel() { }
        /// <summary>
        /// Handlers are neither stored nor raised.
        /// </summary>
        public event EventHandler? StateChanged { add { } remove { } }
    }
}
