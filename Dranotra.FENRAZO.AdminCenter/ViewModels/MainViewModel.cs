/*
 * Backs the main admin window. It builds the window title from the assembly version and the
 * configured SQL instance, fills the sidebar with page entries, and swaps the displayed page when
 * an entry is chosen or when the navigation service pushes a view. The progress and dialog
 * services raise StateChanged events, which are re-exposed here as flat bindable properties, so
 * the window binds only to this object. The constructor starts two background tasks that may later
 * append an admin tab and fill the manual URL. Both report back through property or collection
 * changes, not through return values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Dranotra.FENRAZO.AdminCenter.Common;
using Dranotra.FENRAZO.AdminCenter.Infrastructure;
using Dranotra.FENRAZO.AdminCenter.Views;
using Dranotra.FENRAZO.AdminCenter.Models;
using System.Windows.Input;
using Dranotra.FENRAZO.AdminCenter.Services;

namespace Dranotra.FENRAZO.AdminCenter.ViewModels
{
    public class MainViewModel : INotifyPropertyChanged
    {
        private readonly IProgressService _progress;
        private readonly IDialogService _dialog;

        private bool _isSidebarExpanded = true;
        private double _sidebarWidth = 240;
        private System.Windows.Controls.UserControl _selectedView;
        private NavItem _selectedNavItem;
        private DranotraFENRAZOClient _client;
        /// <summary>
        /// Whether an error dialog's technical info is expanded. It is reset to false whenever the
        /// dialog hides or no longer has collapsible info.
        /// </summary>
        private bool _isDialogTechnicalDetailsExpanded;
        private readonly INavigationService _navigationService;

        public string UrlHelpManual { get; private set; }

        public string AppTitle { get; private set; }
        public string AppDescription { get; private set; }

        public bool IsSidebarExpanded
        {
            get => _isSidebarExpanded;
            // SidebarWidth is computed from this flag, so it must be announced too, or bound
            // widths would keep the old value.
            set
            {
                _isSidebarExpanded = value;
                OnPropertyChanged(nameof(IsSidebarExpanded));
                OnPropertyChanged(nameof(SidebarWidth));
            }
        }
        /// <summary>
        /// For example, expanded gives 240 and collapsed gives 56.
        /// </summary>
        public double SidebarWidth => IsSidebarExpanded ? _sidebarWidth : 56;

        public ObservableCollection<NavItem> NavItems { get; } = new ObservableCollection<NavItem>();

        public System.Windows.Controls.UserControl SelectedView
        {
            get => _selectedView;
            set
            {
                _selectedView = value;
                OnPropertyChanged(nameof(SelectedView));
            }
        }

        public NavItem SelectedNavItem
        {
            get => _selectedNavItem;
            set
            {
                _selectedNavItem = value;
                OnPropertyChanged(nameof(SelectedNavItem));
            }
        }
        public ICommand ToggleSidebarCommand { get; }
        public ICommand NavigateCommand { get; }
        public ICommand OpenManualCommand { get; }
        public ICommand DialogConfirmCommand { get; }
        public ICommand DialogCancelCommand { get; }
        public ICommand DialogToggleTechnicalDetailsCommand { get; }
        public ICommand DialogCopyTechnicalDetailsCommand { get; }

        public MainViewModel(IProgressService progress, IDialogService dialog)
        {

            // Strips leading dots, then leading backslashes. For example, .\SQLEXPRESS becomes
            // SQLEXPRESS, while a lone dot becomes empty and is shown as "Default" below.
            var sqlInstance = DranotraEnvironment.GetSqlInstance()
                .TrimStart('.')
                .TrimStart('\\');

            if (string.IsNullOrWhiteSpace(sqlInstance))
                sqlInstance = "Default";

            var adminCenterVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

            AppTitle = $"{Constants.ApplicationName} v. {adminCenterVersion?.Major}.{adminCenterVersion?.Minor}.{adminCenterVersion?.Build} - Istanza: {sqlInstance}";
            AppDescription = Constants.ApplicationName;

            _dialog = dialog;
            _dialog.StateChanged += OnDialogStateChanged;
            DialogConfirmCommand = new RelayCommand(_ => _dialog.Confirm());
            DialogCancelCommand = new RelayCommand(_ => _dialog.Cancel());
            DialogToggleTechnicalDetailsCommand = new RelayCommand(_ => ToggleDialogTechnicalDetails(), _ => DialogHasCollapsibleTechnicalInfo);
            DialogCopyTechnicalDetailsCommand = new RelayCommand(_ => CopyDialogTechnicalDetails(), _ => DialogHasCollapsibleTechnicalInfo);
            OpenManualCommand = new RelayCommand(async _ => await OpenManual());
            ToggleSidebarCommand = new RelayCommand(_ => IsSidebarExpanded = !IsSidebarExpanded);
            NavigateCommand = new RelayCommand(item =>
            {
                // The service field is read when the command runs, not when this lambda is built.
                // A null service fails the comparison with false, so navigation proceeds. The
                // warning task is not awaited, so the command returns while the dialog is still
                // open.
                if (_navigationService?.IsMenuNavigationEnabled() == false)
                {
                    _dialog.ShowWarningAsync("Accesso non consentito", _navigationService?.GetDisableNavigationMessage() ?? string.Empty);
                    return;
                }

                // Parameters that are not a NavItem are ignored.
                if (item is NavItem nav)
                {
                    SelectedNavItem = nav;
                    SelectedView = nav.CreateView();
                }
            });

            // This callback is used when pages navigate programmatically. It shows the pushed view
            // and, when a sidebar entry has the same view type, highlights that entry so the
            // sidebar matches. With no match or a null view, the previous highlight stays.
            _navigationService = new NavigationService(progress, dialog, view =>
            {
                SelectedView = view;
                if (view != null)
                {
                    var viewType = view.GetType();
                    var navItem = NavItems.FirstOrDefault(item => item.ViewType == viewType);
                    if (navItem != null)
                        SelectedNavItem = navItem;
                }
            });

            // Any failure from here on is reported in an error dialog instead of aborting
            // construction. If the client constructor throws, _progress stays null, and the
            // progress properties fall back to their defaults through null-conditional access.
            try
            {
                _client = new DranotraFENRAZOClient();

                _progress = progress;
                _progress.StateChanged += OnProgressStateChanged;

                // Entry order sets sidebar order. Each factory builds a fresh page that shares the
                // same progress, dialog and navigation services.
                NavItems.Add(new NavItem("Stato", "&#xE946;", () => new StatusPage(_progress, _dialog, _navigationService), typeof(StatusPage)));
                NavItems.Add(new NavItem("Database", "&#xE977;", () => new DatabasePage(_progress, _dialog, _navigationService), typeof(DatabasePage)));
                NavItems.Add(new NavItem("Gateway", "&#xE770;", () => new GatewayPage(_progress, _dialog, _navigationService), typeof(GatewayPage)));

                // controlli async sull'utenza di amministrazione.
                if (_client?.HasAdminApiKey ?? false)
                {
                    // Not awaited: if authorization succeeds, the admin tab is appended after the
                    // constructor returns, when the first page is already selected.
                    _ = InitAdminTabAsync();
                }

                // The window starts on the first entry, Stato.
                SelectedNavItem = NavItems[0];
                SelectedView = SelectedNavItem.CreateView();

                // Not awaited. UrlHelpManual stays null until this completes, and OpenManual
                // reports the manual as unavailable in the meantime.
                _ = RetrieveHelpUrl(adminCenterVersion);
            }
            catch (Exception ex)
            {
                _ = _dialog.ShowErrorAsync("Errore durante l'apertura", ex.Message);
            }
        }

        /// <summary>
        /// Adds the admin tab only when the authorization check returns true. Any exception is
        /// swallowed, so a failed check simply leaves the tab absent.
        /// </summary>
        private async Task InitAdminTabAsync()
        {
            try
            {
                bool isAdmin = await _client.CheckAdminAuthorizationAsync();

                if (isAdmin)
                {
                    // UI thread per aggiungere la tab
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        NavItems.Add(new NavItem("Amministrazione", "&#xE8C7;", () => new AdminPage(_progress, _dialog, _navigationService), typeof(AdminPage)));
                    });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resets the URL to empty first, so a failure or a null version leaves it empty rather
        /// than stale. A null about-info yields a null URL. The finally block announces the change
        /// on every path, including after the error dialog closes.
        /// </summary>
        private async Task RetrieveHelpUrl(Version adminCenterVersion)
        {
            try
            {
                UrlHelpManual = string.Empty;

                if (adminCenterVersion != null)
                {
                    var aboutInfo = await _client.AboutInfo(adminCenterVersion);
                    UrlHelpManual = aboutInfo?.Url;
                }
            }
            catch (Exception ex)
            {
                await _dialog.ShowErrorAsync("Recupero manuale applicazione", "Impossibile recuperare l'URL del manuale." + Environment.NewLine + ex.Message);
            }
            finally
            {
                OnPropertyChanged(nameof(UrlHelpManual));
            }
        }

        private async Task OpenManual()
        {
            // Apri nel browser di sistema
            if (!string.IsNullOrWhiteSpace(UrlHelpManual))
            {
                try
                {
                    // UseShellExecute lets the operating system open the URL with its default
                    // handler. Without it, Process.Start would treat the string as an executable
                    // path.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = UrlHelpManual,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    await _dialog.ShowErrorAsync("Apertura manuale utente", "Impossibile aprire il manuale." + Environment.NewLine + ex.Message);
                }
            }
            else
            {
                await _dialog.ShowInfoAsync(title: "Apertura manuale utente", message: "Manuale utente non disponibile.");
            }
        }

        /// <summary>
        /// The progress service only signals that something changed, so every derived progress
        /// property is re-announced.
        /// </summary>
        private void OnProgressStateChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(ProgressIsBusy));
            OnPropertyChanged(nameof(ProgressMessage));
            OnPropertyChanged(nameof(ProgressPercentage));
            OnPropertyChanged(nameof(ProgressIsIndeterminate));
        }

        public bool ProgressIsBusy => _progress?.IsBusy ?? false;
        public string ProgressMessage => _progress?.Message;
        public int ProgressPercentage => _progress?.Percentage ?? 0;
        /// <summary>
        /// Busy at 0%, or any non-busy state, is indeterminate. Busy at 40% shows a determinate bar
        /// at 40.
        /// </summary>
        public bool ProgressIsIndeterminate => !ProgressIsBusy || ProgressPercentage <= 0;
        private void OnDialogStateChanged(object sender, EventArgs e)
        {
            // Collapsing here means each new error dialog opens with its technical details hidden.
            if (!DialogIsVisible || !DialogHasCollapsibleTechnicalInfo)
            {
                _isDialogTechnicalDetailsExpanded = false;
            }

            OnPropertyChanged(nameof(DialogIsVisible));
            OnPropertyChanged(nameof(DialogTitle));
            OnPropertyChanged(nameof(DialogMessage));
            OnPropertyChanged(nameof(DialogKind));
            OnPropertyChanged(nameof(DialogIsConfirmation));
            OnPropertyChanged(nameof(DialogConfirmLabel));
            OnPropertyChanged(nameof(DialogIconChar));
            OnPropertyChanged(nameof(DialogDetails));
            OnPropertyChanged(nameof(DialogHasDetails));
            OnPropertyChanged(nameof(DialogInfoItems));
            OnPropertyChanged(nameof(DialogHasInfoItems));
            OnPropertyChanged(nameof(DialogHasCollapsibleTechnicalInfo));
            OnPropertyChanged(nameof(DialogShowInfoItems));
            OnPropertyChanged(nameof(DialogTechnicalToggleLabel));
            // Makes WPF query CanExecute again. The toggle and copy commands depend on
            // DialogHasCollapsibleTechnicalInfo, and RelayCommand raises CanExecuteChanged only
            // through this requery.
            CommandManager.InvalidateRequerySuggested();
        }

        public bool DialogIsVisible => _dialog.IsVisible;
        public string DialogTitle => _dialog.DialogTitle;
        public string DialogMessage => _dialog.DialogMessage;
        public DialogKind DialogKind => _dialog.Kind;
        public bool DialogIsConfirmation => _dialog.IsConfirmation;
        public string DialogConfirmLabel => _dialog.IsConfirmation ? "Sì" : "OK";
        public string DialogIconChar => _dialog.Kind switch
        {
            DialogKind.Warning => "\uE7BA",
            DialogKind.Error => "\uEA6A",
            DialogKind.Question => "\uE9CE",
            _ => "\uE946"
        };
        public IReadOnlyList<DialogDetailItem> DialogDetails => _dialog.Details;
        public bool DialogHasDetails => _dialog.HasDetails;
        public IReadOnlyList<DialogInfoItem> DialogInfoItems => _dialog.InfoItems;
        public bool DialogHasInfoItems => _dialog.HasInfoItems;
        /// <summary>
        /// Only error dialogs that carry info items get the collapsible technical section.
        /// </summary>
        public bool DialogHasCollapsibleTechnicalInfo => DialogKind == DialogKind.Error && DialogHasInfoItems;
        /// <summary>
        /// An error with info items shows them only while expanded. A warning with info items
        /// always shows them. With no items, nothing is shown.
        /// </summary>
        public bool DialogShowInfoItems => DialogHasCollapsibleTechnicalInfo ? _isDialogTechnicalDetailsExpanded : DialogHasInfoItems;
        public string DialogTechnicalToggleLabel => _isDialogTechnicalDetailsExpanded ? "Nascondi dettagli tecnici" : "Mostra dettagli tecnici";

        private void ToggleDialogTechnicalDetails()
        {
            // Only these two properties depend on the flag, so only they are re-announced.
            _isDialogTechnicalDetailsExpanded = !_isDialogTechnicalDetailsExpanded;
            OnPropertyChanged(nameof(DialogShowInfoItems));
            OnPropertyChanged(nameof(DialogTechnicalToggleLabel));
        }

        /// <summary>
        /// Builds a plain-text report for the clipboard. It contains the title, the message if
        /// present, the first non-OK detail (or the first detail if all are OK), a blank line, then
        /// one "Label: Value" line per info item.
        /// </summary>
        private void CopyDialogTechnicalDetails()
        {
            // Repeats the CanExecute condition and adds a null check on the info items.
            if (!DialogHasCollapsibleTechnicalInfo || DialogInfoItems == null)
                return;

            var builder = new System.Text.StringBuilder();
            builder.AppendLine($"Titolo: {DialogTitle}");

            if (!string.IsNullOrWhiteSpace(DialogMessage))
                builder.AppendLine($"Messaggio: {DialogMessage}");

            if (DialogDetails != null && DialogDetails.Count > 0)
            {
                var error = DialogDetails.FirstOrDefault(d => !d.IsOk) ?? DialogDetails[0];
                if (!string.IsNullOrWhiteSpace(error.Name))
                    builder.AppendLine($"Errore: {error.Name}");
                if (!string.IsNullOrWhiteSpace(error.Detail))
                    builder.AppendLine($"Dettaglio errore: {error.Detail}");
            }

            builder.AppendLine();
            builder.AppendLine("Dettagli tecnici:");

            foreach (var item in DialogInfoItems)
                builder.AppendLine($"{item.Label}: {item.Value}");

            // TrimEnd drops the trailing newline left by the last AppendLine.
            System.Windows.Clipboard.SetText(builder.ToString().TrimEnd());
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised on the calling thread; handlers are not marshalled to the UI thread here.
        /// </summary>
        protected void OnPropertyChanged(string prop)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    }
}
