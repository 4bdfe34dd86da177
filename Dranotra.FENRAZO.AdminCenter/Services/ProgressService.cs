/*
 * Reference-counted busy indicator: each Begin is paired with an End, and IsBusy stays true until
 * the matching last End. Every change raises StateChanged, marshalled to the UI dispatcher when
 * needed.
 */
using System.Windows;

namespace Dranotra.FENRAZO.AdminCenter.Services;

public class ProgressService : IProgressService
{
    private int _busyCount;

    public bool IsBusy => _busyCount > 0;

    public string? Message { get; private set; }

    public int Percentage { get; private set; }

    public event EventHandler? StateChanged;

    public void Begin(string message)
    {
        _busyCount++;
        Message = message;
        Percentage = 0;
        RaiseChanged();
    }

    public void Report(string message)
    {
        Message = message;
        RaiseChanged();
    }

    public void ReportWithProgress(string message, int percentage)
    {
        Message = message;
        Percentage = percentage;
        RaiseChanged();
    }

    /// <summary>
    /// For example, Begin, Begin, End leaves IsBusy true and the message as last set; the second
    /// End clears both message and percentage. An extra End at zero keeps the count at zero but
    /// still raises the event.
    /// </summary>
    public void End()
    {
        if (_busyCount > 0)
            _busyCount--;

        if (_busyCount == 0)
        {
            Message = null;
            Percentage = 0;
        }

        RaiseChanged();
    }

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
