/*
 * Backs one in-app dialog surface. The Show and Confirm methods fill the public state and raise
 * StateChanged so a view can render it. They return a task that stays pending until Confirm or
 * Cancel hides the dialog and resolves the task with true or false. Dialogs that ask no question
 * are awaited the same way, so their callers also wait until the user closes them.
 */
using System.Windows;

namespace Dranotra.FENRAZO.AdminCenter.Services;

public record DialogDetailItem(string Name, bool IsOk, string? Detail = null);

public record DialogInfoItem(string Label, string Value);

/// <summary>
/// Holds the state of a single in-app dialog. Only one dialog is tracked at a time: a new Show call
/// replaces _tcs, and the earlier awaiter completes with false, as on Cancel.
/// </summary>
public class DialogService : IDialogService
{
    private TaskCompletionSource<bool>? _tcs;

    public bool IsVisible { get; private set; }

    public string DialogTitle { get; private set; } = string.Empty;

    public string DialogMessage { get; private set; } = string.Empty;

    public DialogKind Kind { get; private set; }

    public bool IsConfirmation { get; private set; }

    public IReadOnlyList<DialogDetailItem>? Details { get; private set; }

    /// <summary>
    /// False both for null and for an empty list.
    /// </summary>
    public bool HasDetails => Details is { Count: > 0 };

    public IReadOnlyList<DialogInfoItem>? InfoItems { get; private set; }

    public bool HasInfoItems => InfoItems is { Count: > 0 };

    public event EventHandler? StateChanged;

    public Task ShowInfoAsync(string title, string message)
        => ShowCoreAsync(title, message, DialogKind.Information, false);

    public Task ShowWarningAsync(string title, string message)
        => ShowCoreAsync(title, message, DialogKind.Warning, false);

    public Task ShowErrorAsync(string title, string message)
        => ShowCoreAsync(title, message, DialogKind.Error, false);

    public Task ShowErrorWithDetailsAsync(
        string title, string message,
        IReadOnlyList<DialogDetailItem> details,
        IReadOnlyList<DialogInfoItem>? infoItems = null)
        => ShowCoreAsync(title, message, DialogKind.Error, false, details, infoItems);

    public Task<bool> ConfirmAsync(string title, string message)
        => ShowCoreAsync(title, message, DialogKind.Question, true);

    public Task<bool> ConfirmWithInfoAsync(
        string title, string message,
        IReadOnlyList<DialogInfoItem> items)
        => ShowCoreAsync(title, message, DialogKind.Question, true, null, items);

    public Task ShowInfoWithDetailsAsync(
        string title, string message,
        IReadOnlyList<DialogDetailItem> details)
        => ShowCoreAsync(title, message, DialogKind.Information, false, details);

    public Task ShowWarningWithDetailsAsync(
        string title, string message,
        IReadOnlyList<DialogDetailItem> details)
        => ShowCoreAsync(title, message, DialogKind.Warning, false, details);

    private async Task<bool> ShowCoreAsync(
        string title,
        string message,
        DialogKind kind,
        bool isConfirmation,
        IReadOnlyList<DialogDetailItem>? details = null,
        IReadOnlyList<DialogInfoItem>? infoItems = null)
    {
        // TrySetResult is used because Confirm or Cancel may already have completed the earlier
        // task; _tcs is never cleared after completion.
        _tcs?.TrySetResult(false);
        // RunContinuationsAsynchronously keeps the awaiting caller's continuation from running
        // inline inside Confirm, Cancel or the next Show call.
        _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        IsVisible = true;
        DialogTitle = title;
        DialogMessage = message;
        Kind = kind;
        IsConfirmation = isConfirmation;
        Details = details;
        InfoItems = infoItems;
        RaiseChanged();

        return await _tcs.Task;
    }

    /// <summary>
    /// State is cleared and StateChanged raised before the task completes, so observers see the
    /// dialog hidden before the caller resumes. Title, message, kind and IsConfirmation keep their
    /// last values. With no pending dialog, only the event fires.
    /// </summary>
    public void Confirm()
    {
        IsVisible = false;
        Details = null;
        InfoItems = null;
        RaiseChanged();
        _tcs?.TrySetResult(true);
    }

    /// <summary>
    /// Follows the same order as Confirm, but resolves with false.
    /// </summary>
    public void Cancel()
    {
        IsVisible = false;
        Details = null;
        InfoItems = null;
        RaiseChanged();
        _tcs?.TrySetResult(false);
    }

    /// <summary>
    /// Off the UI thread, the event is raised synchronously through the application dispatcher.
    /// With no Application, as outside WPF, it is raised on the calling thread. The properties
    /// themselves are set on the caller's thread.
    /// </summary>
    private void RaiseChanged()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => StateChanged?.Invoke(this, EventArgs.Empty));
            return;
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
