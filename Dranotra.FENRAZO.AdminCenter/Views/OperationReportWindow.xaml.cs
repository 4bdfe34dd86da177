using System.Windows;
using System.Windows.Controls;

namespace Dranotra.FENRAZO.AdminCenter.Views;

/// <summary>
/// Shows the live output of a long operation of its DataContext (OperationTitle, OperationOutput,
/// SaveLogCommand). Cancel is enabled while IsOperationRunning and only raises CancelRequested.
/// </summary>
public partial class OperationReportWindow : Window
{
    public OperationReportWindow()
    {
        InitializeComponent();
    }

    public event EventHandler? CancelRequested;

    public bool IsOperationRunning
    {
        get => CancelButton.IsEnabled;
        set => CancelButton.IsEnabled = value;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => CancelRequested?.Invoke(this, EventArgs.Empty);

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void OutputBox_TextChanged(object sender, TextChangedEventArgs e) => OutputBox.ScrollToEnd();
}
