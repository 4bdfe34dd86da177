/*
 * Describes a dialog service that both shows messages and exposes the current dialog's state for
 * binding: visibility, title, message, kind, and optional detail and info lists with their Has
 * flags. The show methods return tasks. The two confirm methods return a bool answer, and Confirm
 * and Cancel are parameterless calls on the service. StateChanged signals that the exposed state
 * has changed.
 */
namespace Dranotra.FENRAZO.AdminCenter.Services;

public interface IDialogService
{
    bool IsVisible { get; }
    string DialogTitle { get; }
    string DialogMessage { get; }
    DialogKind Kind { get; }
    bool IsConfirmation { get; }
    IReadOnlyList<DialogDetailItem> Details { get; }
    bool HasDetails { get; }
    IReadOnlyList<DialogInfoItem> InfoItems { get; }
    bool HasInfoItems { get; }

    Task ShowInfoAsync(string title, string message);
    Task ShowWarningAsync(string title, string message);
    Task ShowErrorAsync(string title, string message);
    Task ShowErrorWithDetailsAsync(string title, string message, IReadOnlyList<DialogDetailItem> details, IReadOnlyList<DialogInfoItem>? infoItems = null);
    Task<bool> ConfirmAsync(string title, string message);
    Task<bool> ConfirmWithInfoAsync(string title, string message, IReadOnlyList<DialogInfoItem> items);

    Task ShowInfoWithDetailsAsync(string title, string message, IReadOnlyList<DialogDetailItem> details);
    Task ShowWarningWithDetailsAsync(string title, string message, IReadOnlyList<DialogDetailItem> details);

    void Confirm();
    void Cancel();

    event EventHandler? StateChanged;

}

public enum DialogKind
{
    Information,
    Warning,
    Error,
    Question
}
