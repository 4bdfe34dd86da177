using System.Windows.Controls;
using Dranotra.FENRAZO.AdminCenter.Services;

namespace Dranotra.FENRAZO.AdminCenter.Views;

public partial class AdminPage : UserControl
{
    public AdminPage(IProgressService progress, IDialogService dialog, INavigationService navigationService)
    {
        InitializeComponent();
    }
}
