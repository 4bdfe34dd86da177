using System.Windows;

namespace Dranotra.FENRAZO.AdminCenter.Views;

/// <summary>
/// The main window; its DataContext is the MainViewModel that App gives it.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
