using System.Windows.Controls;
using Dranotra.FENRAZO.AdminCenter.Services;
using Dranotra.FENRAZO.AdminCenter.ViewModels;

namespace Dranotra.FENRAZO.AdminCenter.Views;

public partial class StatusPage : UserControl
{
    public StatusPage(IProgressService progress, IDialogService dialog, INavigationService navigationService)
    {
        InitializeComponent();
        // Of these pages, only this view model also receives the navigation service.
        DataContext = new StatusViewModel(progress, dialog, navigationService);
    }
}
