using System.Windows.Controls;
using Dranotra.FENRAZO.AdminCenter.Services;

namespace Dranotra.FENRAZO.AdminCenter.Views;

public partial class DatabasePage : UserControl
{
    public DatabasePage(IProgressService progress, IDialogService dialog, INavigationService navigationService)
    {
        InitializeComponent();
    }
}
