/*
 * Turns an exception into an error dialog through the dialog service. An ApiClientException gets
 * the structured details dialog with the server's problem text and HTTP code. Any other exception
 * gets a plain message built from the optional context text and the exception message.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dranotra.FENRAZO.AdminCenter.Infrastructure;

namespace Dranotra.FENRAZO.AdminCenter.Services
{
    /// <summary>
    /// Extensions per attivazione finestre di dialogo (informative)
    /// </summary>
    internal static class DialogErrorExtensions
    {
        /// <summary>
        /// Visualizza errori in finestra di dialogo
        /// </summary>
        public static Task ShowExceptionAsync(
        this IDialogService dialog,
        string title,
        Exception ex,
        string? contextMessage = null)
        {
            // API failures carry server problem data, so they take the detailed path; the dialog
            // service's task is returned directly.
            if (ex is ApiClientException apiEx)
            {
                // Each text falls back when blank: a missing problem title becomes a generic
                // label, and a missing problem detail is replaced by the user message.
                var details = new List<DialogDetailItem>
                {
                    new DialogDetailItem(
                        string.IsNullOrWhiteSpace(apiEx.ProblemTitle) ? "Errore API" : apiEx.ProblemTitle,
                        false,
                        string.IsNullOrWhiteSpace(apiEx.ProblemDetail) ? apiEx.UserMessage : apiEx.ProblemDetail)
                };

                var infos = new List<DialogInfoItem>
                {
                    new DialogInfoItem("Codice HTTP", apiEx.StatusCodeText)
                };

                // The TraceId row is added only when the server supplied one, so the HTTP code row
                // is the only one always present.
                if (!string.IsNullOrWhiteSpace(apiEx.TraceId))
                    infos.Add(new DialogInfoItem("TraceId", apiEx.TraceId));

                var actionMessage = string.IsNullOrWhiteSpace(contextMessage) ? "L'operazione non è andata a buon fine." : contextMessage;
                return dialog.ShowErrorWithDetailsAsync(title, actionMessage, details, infos);
            }

            // With a context message the text reads as two lines, context first and then the
            // exception message; without one, only the exception message is shown.
            var plainMessage = string.IsNullOrWhiteSpace(contextMessage)
                ? ex.Message
                : contextMessage + Environment.NewLine + ex.Message;

            return dialog.ShowErrorAsync(title, plainMessage);
        }
    }
}
