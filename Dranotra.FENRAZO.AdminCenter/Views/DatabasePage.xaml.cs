using System.Windows.Controls;
using Dranotra.FENRAZO.AdminCenter.Services;
using Dranotra.FENRAZO.AdminCenter.ViewModels;

namespace Dranotra.FENRAZO.AdminCenter.Views;

public partial class DatabasePage : UserControl
{
    public DatabasePage(IProgressService progress, IDialogService dialog, INavigationService navigationService)
    {
        InitializeComponent();
        // Each page instance builds its own view model, so its state is not shared with other
        // instances.
        DataContext = new DatabaseViewModel(progress, dialog);
    }
}
