/*
 * Builds pages and hands them to the host's navigate callback, unless menu navigation has been
 * turned off. Each page gets the shared progress and dialog services plus this instance, so it can
 * call DisableMenuNavigation while busy and EnableMenuNavigation afterwards. While navigation is
 * disabled, every NavigateToAsync shows the stored message as a warning instead of navigating.
 */
using Dranotra.FENRAZO.AdminCenter.Views;
using System.ComponentModel;
using System.Windows.Controls;

namespace Dranotra.FENRAZO.AdminCenter.Services;

public class NavigationService : INavigationService, INotifyPropertyChanged
{
    private IProgressService _progressService;
    private IDialogService _dialogService;
    private Action<UserControl> _navigateAction;

    private bool _isMenuNavigationEnabled;
    private string _messageOnDisabledNavigation;

    public NavigationService(IProgressService progressService, IDialogService dialogService, Action<UserControl> navigateAction)
    {
        _progressService = progressService;
        _dialogService = dialogService;
        _navigateAction = navigateAction;
        _isMenuNavigationEnabled = true;
        _messageOnDisabledNavigation = string.Empty;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsMenuNavigationEnabled()
    {
        return _isMenuNavigationEnabled;
    }

    public string GetDisableNavigationMessage()
    {
        return _messageOnDisabledNavigation;
    }

    /// <summary>
    /// Completes synchronously, and the message is kept until EnableMenuNavigation clears it.
    /// </summary>
    public Task DisableMenuNavigation(string message)
    {
        _isMenuNavigationEnabled = false;
        _messageOnDisabledNavigation = message;
        return Task.CompletedTask;
    }

    public Task EnableMenuNavigation()
    {
        _isMenuNavigationEnabled = true;
        _messageOnDisabledNavigation = string.Empty;
        return Task.CompletedTask;
    }

    public Task NavigateToAsync<TView>()
        where TView : class
    {
        UserControl? view = null;
        if (!_isMenuNavigationEnabled)
        {
            // The warning is not awaited, so the returned task completes at once rather than when
            // the user closes the dialog.
            _ = _dialogService.ShowWarningAsync("Accesso non consentito", _messageOnDisabledNavigation);
            return Task.CompletedTask;
        }

        // A new page instance is created on every call. A TView not listed here leaves view null,
        // and nothing is navigated.
        if (typeof(TView) == typeof(StatusPage))
        {
            view = new StatusPage(_progressService, _dialogService, this);
        }
        else if (typeof(TView) == typeof(DatabasePage))
        {
            view = new DatabasePage(_progressService, _dialogService, this);        
        }
        else if (typeof(TView) == typeof(GatewayPage))
        {
            view = new GatewayPage(_progressService, _dialogService, this);
        }
        else if (typeof(TView) == typeof(AdminPage))
        {
            view = new AdminPage(_progressService, _dialogService, this);
        }

        if (view != null)
            _navigateAction(view);

        return Task.CompletedTask;
    }

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
