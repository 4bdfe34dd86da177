/*
 * Contract for moving to a view chosen by type, and for turning menu navigation off with a message
 * that can be read back.
 */
namespace Dranotra.FENRAZO.AdminCenter.Services;

public interface INavigationService
{
    Task NavigateToAsync<TView>() where TView : class;
    Task DisableMenuNavigation(string message);
    Task EnableMenuNavigation();
    bool IsMenuNavigationEnabled();
    string GetDisableNavigationMessage();

}
