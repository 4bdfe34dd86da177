using System.Windows.Controls;
using Dranotra.FENRAZO.AdminCenter.Services;

namespace Dranotra.FENRAZO.AdminCenter.Views;

public partial class GatewayPage : UserControl
{
    public GatewayPage(IProgressService progress, IDialogService dialog, INavigationService navigationService)
    {
        InitializeComponent();
    }
}
