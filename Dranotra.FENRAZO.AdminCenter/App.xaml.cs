using System.Windows;
using Dranotra.FENRAZO.AdminCenter.Services;
using Dranotra.FENRAZO.AdminCenter.ViewModels;

namespace Dranotra.FENRAZO.AdminCenter.Views;

/// <summary>
/// The start: one progress service and one dialog service serve the main window and every page.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var progress = new ProgressService();
        var dialog = new DialogService();

        MainWindow = new MainWindow { DataContext = new MainViewModel(progress, dialog) };
        MainWindow.Show();
    }
}
