using System.Windows.Controls;
using Dranotra.FENRAZO.AdminCenter.Services;
using Dranotra.FENRAZO.AdminCenter.ViewModels;

namespace Dranotra.FENRAZO.AdminCenter.Views;

public partial class AdminPage : UserControl
{
    public AdminPage(IProgressService progress, IDialogService dialog, INavigationService navigationService)
    {
        InitializeComponent();
        DataContext = new AdminViewModel(progress, dialog);
    }

    /// <summary>
    /// Scrolls to the end on every text change, so the newest output stays in view as lines are
    /// appended.
    /// </summary>
    private void OutputBox_TextChanged(object sender, TextChangedEventArgs e) => OutputBox.ScrollToEnd();
}
