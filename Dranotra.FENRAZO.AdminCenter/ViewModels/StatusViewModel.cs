/*
 * Drives the installation status page. The constructor reads the local environment for the license
 * number and SQL Server name, then starts two checks without awaiting them: one asks the API for
 * the license activation state, and one runs six prerequisite checks that decide whether menu
 * navigation is enabled. Both checks write plain properties, then raise PropertyChanged
 * themselves, and share the progress service and the single WarningMessage, so whichever writes
 * last decides the shown warning. Prerequisite actions either open a download page or run a module
 * install script, whose output streams into a cancellable report window and can be saved to a
 * file.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Dranotra.FENRAZO.AdminCenter.Common;
using Dranotra.FENRAZO.AdminCenter.Infrastructure;
using Dranotra.FENRAZO.AdminCenter.Infrastructure.DTO.License;
using Dranotra.FENRAZO.AdminCenter.Models;
using Dranotra.FENRAZO.AdminCenter.Services;
using Dranotra.FENRAZO.AdminCenter.Views;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using Dranotra.FENRAZO.Shared;

namespace Dranotra.FENRAZO.AdminCenter.ViewModels
{
    /// <summary>
    /// Properties here have private setters that raise nothing by themselves; the methods below
    /// call Notify explicitly after changing them, so a new bound property needs the same treatment
    /// to refresh the view.
    /// </summary>
    public class StatusViewModel : INotifyPropertyChanged
    {


        #region Fields

        /// <summary>
        /// Shared by the activation check, the prerequisite check and the module install;
        /// IsOperationRunning reads its busy flag, so each Begin below is matched by an End on its
        /// exit paths.
        /// </summary>
        private readonly IProgressService progress;
        private readonly IDialogService _dialog;
        private readonly INavigationService _navigationService;

        /// <summary>
        /// Status values written into prerequisite items; satisfied items also use STATUS_OK as
        /// their message text.
        /// </summary>
        private const string STATUS_OK = "OK";
        private const string STATUS_WARNING = "Warning";

        private DranotraFENRAZOClient _client = new DranotraFENRAZOClient();
        private DranotraEnvironment _dranotraEnv = new DranotraEnvironment();
        /// <summary>
        /// Assigned only in the constructor; it stays null if reading the environment throws, which
        /// is why the license count reads it with a null check and falls back to 0.
        /// </summary>
        private DranotraEnvironmentInfo _envInfo;

        /// <summary>
        /// Token source for the module install script; it is replaced rather than reused after
        /// cancellation, because a cancelled source stays cancelled.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();

        #endregion

        #region Events

        public event PropertyChangedEventHandler? PropertyChanged;

        #endregion

        #region Public Properties

        #region Status Panel Properties
        public bool IsOperationRunning
        {
            get { return progress.IsBusy; }
        }

        public string LicenseNumber { get; private set; } = string.Empty;
        public string SqlServerName { get; private set; } = string.Empty;

        public string StatusAttivazione { get; private set; } = string.Empty;

        public string CounterAttivazione { get; private set; } = string.Empty;

        #endregion

        #region Warning properties

        public string WarningMessage { get; private set; } = string.Empty;
        /// <summary>
        /// Derived from WarningMessage, so every place that notifies WarningMessage must notify
        /// this too.
        /// </summary>
        public bool HasWarning => !string.IsNullOrEmpty(WarningMessage);

        #endregion

        #region Prerequisites Properties

        public ObservableCollection<PrerequisiteItem> Prerequisites { get; } = new();

        #endregion

        #region Operation output

        public string OperationTitle { get; private set; } = string.Empty;
        public string OperationOutput { get; private set; } = string.Empty;

        #endregion

        #endregion

        #region Commands

        public ICommand CheckPrerequisitesCommand { get; }
        public ICommand ViewDatabasesCommand { get; }
        public ICommand ExecutePrerequisiteCommand { get; }
        public ICommand SaveLogCommand { get; }

        #endregion

        #region Constructor
        /// <summary>
        /// Commands are created before anything can throw, so they stay bound even if the
        /// environment read fails.
        /// </summary>
        public StatusViewModel(IProgressService progress, IDialogService dialog, INavigationService navigationService)
        {

            CheckPrerequisitesCommand = new RelayCommand(async _ => await CheckPrerequisitesAsync());
            ViewDatabasesCommand = new RelayCommand(async _ => await ViewDatabasesAsync());
            ExecutePrerequisiteCommand = new RelayCommand(async parameter => await ExecutePrerequisiteCommandAsync(parameter as PrerequisiteItem));
            SaveLogCommand = new RelayCommand(async _ => await SaveLogAsync());

            this.progress = progress;
            this._dialog = dialog;
            _navigationService = navigationService;

            // Items must exist before CheckPrerequisitesAsync starts, since it finds them by code.
            InitializePrerequisites();

            try
            {
                // The wait cursor covers only the synchronous environment read; finally restores
                // it without waiting for the started checks.
                Mouse.SetCursor(Cursors.Wait);

                _envInfo = _dranotraEnv.GetEnvironmentInfo();
                LicenseNumber = _envInfo.LicenseNumber;

                // Strips a local-server prefix: '.\SQLEXPRESS' becomes 'SQLEXPRESS', giving a name
                // such as 'HOST (SQLEXPRESS)', while '.' alone becomes empty and the server name
                // is shown by itself.
                string instance = DranotraEnvironment.GetSqlInstance().TrimStart('.').TrimStart('\\');
                if (string.IsNullOrWhiteSpace(instance))
                {
                    SqlServerName = _envInfo.SqlServerName ?? string.Empty;
                }
                else
                {
                    SqlServerName = $"{_envInfo.SqlServerName} ({instance})";
                }

                //Avvio paralleli per aggiornamento stati e controllo prerequisiti
                _ = LoadStatusAsync();
                // A constructor cannot await, so both checks are started and discarded; they
                // interleave on their awaits, and exceptions they throw are not observed here.
                _ = CheckPrerequisitesAsync();
            }
            catch (System.Exception ex)
            {
                // If any step above throws, neither check is started. The dialog task is not
                // awaited because the constructor is synchronous.
                _dialog.ShowErrorAsync(
                    title: "Caricamento stato installazione",
                    message: "Errore nel caricamento dello stato dell'installazione:" + Environment.NewLine +
                    ex.Message);
            }
            finally
            {
                Mouse.SetCursor(Cursors.Arrow);
            }
        }

        private async Task ViewDatabasesAsync()
        {
            await _navigationService.NavigateToAsync<DatabasePage>();
        }

        /// <summary>
        /// Items store these codes as strings via ToString and are matched the same way, so the
        /// member names are the lookup keys.
        /// </summary>
        private enum PrerequisiteCode
        {
            AdminPrivileges,
            DBConnection,
            APIConnection,
            PowerShell7,
            ModulePowerBI,
            DataGatewayService
        }
        /// <summary>
        /// Adds one item per code in display order, each unsatisfied with a placeholder. Lookups
        /// use FirstOrDefault, so only the first item with a given code would ever be updated.
        /// </summary>
        private void InitializePrerequisites()
        {
            Prerequisites.Add(new PrerequisiteItem
            {
                Code = PrerequisiteCode.AdminPrivileges.ToString(),
                Name = "Avvio con privilegi di amministratore:",
                Message = "Verifica in corso...",
                Status = "...",
                IsSatisfied = false
            });

            Prerequisites.Add(new PrerequisiteItem
            {
                Code = PrerequisiteCode.DBConnection.ToString(),
                Name = "Accesso all'instanza SQL Server:",
                Message = "Verifica in corso...",
                Status = "...",
                IsSatisfied = false
            });

            Prerequisites.Add(new PrerequisiteItem
            {
                Code = PrerequisiteCode.APIConnection.ToString(),
                Name = "Connessione API:",
                Message = "Verifica in corso...",
                Status = "...",
                IsSatisfied = false
            });

            Prerequisites.Add(new PrerequisiteItem
            {
                Code = PrerequisiteCode.PowerShell7.ToString(),
                Name = "PowerShell 7+:",
                Message = "Verifica in corso...",
                Status = "...",
                IsSatisfied = false
            });

            Prerequisites.Add(new PrerequisiteItem
            {
                Code = PrerequisiteCode.ModulePowerBI.ToString(),
                Name = "Modulo PowerShell installazione Data Gateway:",
                Message = "Verifica in corso...",
                Status = "...",
                IsSatisfied = false
            });

            Prerequisites.Add(new PrerequisiteItem
            {
                Code = PrerequisiteCode.DataGatewayService.ToString(),
                Name = "Data Gateway (Standard mode):",
                Message = "Verifica in corso...",
                Status = "...",
                IsSatisfied = false
            });
        }

        /// <summary>
        /// Placeholders are set before the API call, so the view shows '? di N' while waiting. N is
        /// the license's maximum company count, or 0 when no environment info was read.
        /// </summary>
        private async Task LoadStatusAsync()
        {
            try
            {
                progress.Begin("Verifica stato attivazione...");

                StatusAttivazione = "N/A";
                CounterAttivazione = $"? di {_envInfo?.LicenseMaxCompanies ?? 0}";

                // A null response leaves the placeholders in place, but the warning is still
                // cleared as on success.
                LicenseStatusResponse? status = await _client.StatusLicense(licenseNumber: LicenseNumber);
                if (status != null)
                {   
                    // Active databases are summed over all devices: devices with 2 and 3 give '5
                    // di 10' for a 10-company license. A missing device list counts as 0.
                    int numActiveDatabases = status.Devices?.Sum(s => s.NumActiveDatabases) ?? 0;
                    StatusAttivazione = status.Activated ? "Attivata" : "Non Attivata";
                    CounterAttivazione = $"{numActiveDatabases} di {_envInfo?.LicenseMaxCompanies ?? 0}";

                }
   
                WarningMessage = string.Empty;
            }
            catch (System.Exception ex)
            {
                // Failure restores the placeholders and puts the exception text into the shared
                // warning shown on the page.
                StatusAttivazione = "N/A";
                CounterAttivazione = $"? di {_envInfo?.LicenseMaxCompanies ?? 0}";
                WarningMessage = $"Errore nella connessione verso l'API: {ex.Message}." + Environment.NewLine +
                    $"Verificare la connessione ad Internet ed eventualmente contattare supporto tecnico interno e/o supporto Contoso in caso di problemi.";
            }
            finally
            {
                // The properties raise nothing themselves, so each one is notified here on every
                // path; HasWarning is included because it derives from WarningMessage.
                Notify(nameof(StatusAttivazione));
                Notify(nameof(CounterAttivazione));
                Notify(nameof(WarningMessage));
                Notify(nameof(HasWarning));
                progress.End();
            }
        }

        #endregion

        #region Prerequisite Checkers

        /// <summary>
        /// Runs the six checks in sequence, each updating its item in place. The module check reads
        /// the version found by the PowerShell check, so that order must be kept. Only the SQL, API
        /// and script-run steps catch exceptions; anything else propagates to the caller after
        /// finally ends progress.
        /// </summary>
        private async Task CheckPrerequisitesAsync()
        {
            try
            {
                progress.Begin("Verifica prerequisiti in corso...");
                bool isRunAsAdmin = Util.IsRunningAsAdmin();
                var adminPrerequisite = Prerequisites.FirstOrDefault(p => p.Code == PrerequisiteCode.AdminPrivileges.ToString());
                if (adminPrerequisite != null)
                {
                    if (isRunAsAdmin)
                    {
                        adminPrerequisite.IsSatisfied = true;
                        adminPrerequisite.Status = STATUS_OK;
                        adminPrerequisite.Message = STATUS_OK;
                    }
                    else
                    {
                        adminPrerequisite.IsSatisfied = false;
                        adminPrerequisite.Status = STATUS_WARNING;
                        adminPrerequisite.Message = "L'applicazione deve essere eseguita con privilegi di amministratore.";
                    }
                }

                var dbPrerequisite = Prerequisites.FirstOrDefault(p => p.Code == PrerequisiteCode.DBConnection.ToString());
                if (dbPrerequisite != null)
                {
                    try
                    {
                        // Connects to master with the configured connection string, only to query
                        // a server property; the connection is disposed by the using declaration
                        // even if the query throws.
                        var connStr = DranotraEnvironment.GetConnectionString("master");
                        using var conn = new SqlConnection(connStr);
                        await conn.OpenAsync();

                        var cmd = new SqlCommand("SELECT SERVERPROPERTY('IsIntegratedSecurityOnly') AS IsWindowsAuthOnly;", conn);
                        // Besides 1 and 0, any other outcome, such as a null or non-int result,
                        // falls to the satisfied branch below.
                        var result = await cmd.ExecuteScalarAsync();

                        // Se IsIntegratedSecurityOnly è 1, l'autenticazione è solo Windows
                        // Se è 0, l'autenticazione è anche SQL (miste)
                        if (result is int isWindowsAuthOnly && isWindowsAuthOnly == 1)
                        {
                            dbPrerequisite.IsSatisfied = false;
                            dbPrerequisite.Status = STATUS_WARNING;
                            dbPrerequisite.Message = "L'autenticazione SQL Server è configurata solo per Windows Authentication. Abilitare l'autenticazione SQL Server per l'accesso dall'Admin Center.";
                        }
                        else
                        {
                            dbPrerequisite.IsSatisfied = true;
                            dbPrerequisite.Status = STATUS_OK;
                            dbPrerequisite.Message = STATUS_OK;
                        }
                        conn.Close();
                    }
                    catch (System.Exception ex)
                    {
                        // The SQL error goes into the shared warning, but a successful API check
                        // below clears it again, leaving the failure only in this item's message.
                        WarningMessage = $"Errore nella connessione verso l'istanza SQL Server: {ex.Message}." + Environment.NewLine +
                            $"Verificare che SQL Server sia in esecuzione e che l'utente abbia i permessi necessari per accedere al database.";

                        dbPrerequisite.IsSatisfied = false;
                        dbPrerequisite.Status = STATUS_WARNING;
                        dbPrerequisite.Message = WarningMessage;
                    }
                }

                var apiPrerequisite = Prerequisites.FirstOrDefault(p => p.Code == PrerequisiteCode.APIConnection.ToString());
                if (apiPrerequisite != null)
                {
                    try
                    {
                        // The assembly version is passed to the about call. Success alone
                        // satisfies the check; the returned data is not used.
                        Version? buildVersion = Assembly.GetExecutingAssembly().GetName().Version;
                        await _client.AboutInfo(buildVersion);

                        apiPrerequisite.IsSatisfied = true;
                        apiPrerequisite.Status = STATUS_OK;
                        apiPrerequisite.Message = STATUS_OK;
                        // Clearing here also erases a warning set by the SQL check above or by the
                        // concurrent activation check.
                        WarningMessage = string.Empty;
                    }
                    catch (System.Exception ex)
                    {
                        WarningMessage = $"Errore nella connessione verso l'API: {ex.Message}." + Environment.NewLine +
                        $"Verificare la connessione ad Internet ed eventualmente contattare supporto tecnico interno e/o supporto Contoso in caso di problemi.";

                        apiPrerequisite.IsSatisfied = false;
                        apiPrerequisite.Status = STATUS_WARNING;
                        apiPrerequisite.Message = WarningMessage;
                    }
                }

                // A null version means no PowerShell was found. The version is kept for the module
                // check below; the executable path is not used.
                UtilPowershell.IsPowerShell7Installed(out Version? version, out string? exePath);
                var powershell7Prerequisite = Prerequisites.FirstOrDefault(p => p.Code == PrerequisiteCode.PowerShell7.ToString());
                if (version != null)
                {
                    // Only the major number counts: 7.0 passes and 5.1 fails. Both failing
                    // branches enable the item's action with the download page as its argument,
                    // which ExecutePrerequisiteCommandAsync opens.
                    if (version.Major >= 7)
                    {
                        if (powershell7Prerequisite != null)
                        {
                            powershell7Prerequisite.IsSatisfied = true;
                            powershell7Prerequisite.Status = STATUS_OK;
                            powershell7Prerequisite.Message = $"Versione {version} rilevata";
                        }
                    }
                    else
                    {
                        if (powershell7Prerequisite != null)
                        {
                            powershell7Prerequisite.IsSatisfied = false;
                            powershell7Prerequisite.Status = STATUS_WARNING;
                            powershell7Prerequisite.Message = $"Versione {version} rilevata (richiesta 7+). Installare PowerShell 7 o superiore.";

                            powershell7Prerequisite.CanExecuteCommand = true;
                            powershell7Prerequisite.CommandButtonText = "Apri pagina download";
                            powershell7Prerequisite.CommandArgument = "https://learn.microsoft.com/it-it/powershell/scripting/install/install-powershell-on-windows";
                        }
                    }
                }
                else
                {
                    if (powershell7Prerequisite != null)
                    {
                        powershell7Prerequisite.IsSatisfied = false;
                        powershell7Prerequisite.Status = STATUS_WARNING;
                        powershell7Prerequisite.Message = "Versione Powershell NON rilevata. Installare PowerShell 7 o superiore.";

                        powershell7Prerequisite.CanExecuteCommand = true;
                        powershell7Prerequisite.CommandButtonText = "Apri pagina download";
                        powershell7Prerequisite.CommandArgument = "https://learn.microsoft.com/it-it/powershell/scripting/install/install-powershell-on-windows";
                    }
                }
             
                //Controllo modulo PowerShell per installazione Data Gateway
                var moduleInstallerPrerequisite = Prerequisites.FirstOrDefault(p => p.Code == PrerequisiteCode.ModulePowerBI.ToString());
                if (moduleInstallerPrerequisite != null)
                {
                    // Without PowerShell 7 the module script is not run, and no install action is
                    // offered.
                    if (version == null || version.Major < 7)
                    {
                        moduleInstallerPrerequisite.IsSatisfied = false;
                        moduleInstallerPrerequisite.Status = STATUS_WARNING;
                        moduleInstallerPrerequisite.Message = "Powershell NON rilevato o versione inferiore a 7. Il modulo è richiesto solo per l'installazione iniziale del Data Gateway.";

                        moduleInstallerPrerequisite.CanExecuteCommand = false;

                    }
                    else
                    {
                        // A bundled script is extracted to a file and run. Its output lines are
                        // joined and parsed as one JSON object describing the module.
                        var checkModuleScript = await UtilPowershell.ExtractPowerShellScript("DataGatewayModuleStatus.ps1");
                        if (File.Exists(checkModuleScript.Path))
                        {
                            DataGatewayStatusResult? outputResult = null;
                            // Any run or parse failure is swallowed and leaves outputResult null,
                            // which the first branch below reports as undetectable, with an
                            // install action.
                            try
                            {
                                var res = await UtilPowershell.RunScriptAndCaptureOutputAsync(
                                    checkModuleScript.Path);

                                string output = string.Join(Environment.NewLine, res.Outputs);
                                outputResult = JsonSerializer.Deserialize<DataGatewayStatusResult>(output);

                            }
                            catch (Exception)
                            {
                            }

                            // There are four outcomes: no result, not installed, installed with an
                            // update available (satisfied, but offering an update), and installed
                            // and current (satisfied, no action). No CommandArgument is set,
                            // because this item's action runs the setup script instead of opening
                            // a link.
                            if (outputResult == null)
                            {
                                moduleInstallerPrerequisite.IsSatisfied = false;
                                moduleInstallerPrerequisite.Status = STATUS_WARNING;
                                moduleInstallerPrerequisite.Message = "Non è possibile rilevare la presenza del modulo PowerShell. Il modulo è richiesto solo per l'installazione iniziale del Data Gateway.";

                                moduleInstallerPrerequisite.CanExecuteCommand = true;
                                moduleInstallerPrerequisite.CommandButtonText = "Installa modulo Powershell";
                            }
                            else if (!outputResult.IsInstalled)
                            {
                                moduleInstallerPrerequisite.IsSatisfied = false;
                                moduleInstallerPrerequisite.Status = STATUS_WARNING;
                                moduleInstallerPrerequisite.Message = "Modulo PowerShell per Data Gateway NON rilevato. Si richiede di installare il modulo affinchè sia possibile installare e configurare il Data Gateway.";

                                moduleInstallerPrerequisite.CanExecuteCommand = true;
                                moduleInstallerPrerequisite.CommandButtonText = "Installa modulo Powershell";
                            }
                            else if (outputResult.IsInstalled && outputResult.UpdateAvailable)
                            {
                                moduleInstallerPrerequisite.IsSatisfied = true;
                                moduleInstallerPrerequisite.Status = STATUS_OK;
                                moduleInstallerPrerequisite.Message = "Modulo PowerShell per Data Gateway rilevato. Versione rilevata: " + outputResult.CurrentVersion + ". Si consiglia di aggiornare il modulo solo nel caso in cui il Data Gateway NON sia già installato e configurato.";

                                moduleInstallerPrerequisite.CanExecuteCommand = true;
                                moduleInstallerPrerequisite.CommandButtonText = "Aggiorna modulo Powershell";
                            }
                            else
                            {
                                moduleInstallerPrerequisite.IsSatisfied = true;
                                moduleInstallerPrerequisite.Status = STATUS_OK;
                                moduleInstallerPrerequisite.Message = "Modulo PowerShell per Data Gateway rilevato ed aggiornato. Versione rilevata: " + outputResult.CurrentVersion;

                                moduleInstallerPrerequisite.CanExecuteCommand = false;
                            }
                        }
                        else
                        {
                            // A script file missing after extraction gets the same undetectable
                            // message and install action as a failed run.
                            moduleInstallerPrerequisite.IsSatisfied = false;
                            moduleInstallerPrerequisite.Status = STATUS_WARNING;
                            moduleInstallerPrerequisite.Message = "Non è possibile rilevare la presenza del modulo PowerShell. Il modulo è richiesto solo per l'installazione iniziale del Data Gateway.";

                            moduleInstallerPrerequisite.CanExecuteCommand = true;
                            moduleInstallerPrerequisite.CommandButtonText = "Installa modulo Powershell";
                        }
                    }
                }

                //Controllo presenza servizio PBIEgwService
                var serviceDataGatewayPrerequisite = Prerequisites.FirstOrDefault(p => p.Code == PrerequisiteCode.DataGatewayService.ToString());
                if (serviceDataGatewayPrerequisite != null)
                {
                    // Only installation matters: a service in any state satisfies the check, and
                    // its state is just shown in the message.
                    var serviceStatus = Util.CheckServiceStatus(Constants.DataGatewayServiceName, out bool isInstalled, out string message);
                    if (isInstalled)
                    {
                        serviceDataGatewayPrerequisite.IsSatisfied = true;
                        serviceDataGatewayPrerequisite.Status = STATUS_OK;
                        serviceDataGatewayPrerequisite.Message = $"Data Gateway (Standard mode) installato. Stato: {serviceStatus}";
                    }
                    else
                    {
                        serviceDataGatewayPrerequisite.IsSatisfied = false;
                        serviceDataGatewayPrerequisite.Status = STATUS_WARNING;
                        serviceDataGatewayPrerequisite.Message = $"Data Gateway (Standard mode) NON installato. Installare Power BI Data Gateway (Standard mode)." + Environment.NewLine +
                            @"Al termine dell'installazione, quando viene richiesto di inserire l'indirizzo email, cliccare su ""Annulla"" e procedere con l'associazione dal tab ""Gateway"" dell'Admin Center.";

                        // The action opens the gateway download page via OpenExternalLink; the
                        // message tells the user to skip the email step and link the gateway from
                        // the Gateway tab.
                        serviceDataGatewayPrerequisite.CanExecuteCommand = true;
                        serviceDataGatewayPrerequisite.CommandButtonText = "Apri pagina download";
                        serviceDataGatewayPrerequisite.CommandArgument = "https://go.microsoft.com/fwlink/?linkid=856106";
                    }

                }


                // Every item must be satisfied, so a missing admin right, Windows-only SQL
                // authentication or a missing module each keeps the menu disabled.
                if (Prerequisites.All(p => p.IsSatisfied))
                {
                    //Consenti navigazione menu se tutti i prerequisiti sono soddisfatti
                    await _navigationService.EnableMenuNavigation();
                }
                else
                {
                    //Blocca navigazione menu e mostra messaggio
                    var message = "Non tutti i prerequisiti sono soddisfatti.";

                    await _navigationService.DisableMenuNavigation(message);
                }                
            }
            finally
            {
                // WarningMessage and HasWarning are notified because the SQL and API checks may
                // have changed them.
                Notify(nameof(Prerequisites));
                Notify(nameof(HasWarning));
                Notify(nameof(WarningMessage));
                progress.End();
            }
        }

        #endregion

        #region Prerequisite Execution
        /// <summary>
        /// Dispatches on the item's code. Codes with no branch (admin, SQL, API) do nothing, and so
        /// does a parameter that the command's 'as' cast turned into null.
        /// </summary>
        private async Task ExecutePrerequisiteCommandAsync(PrerequisiteItem item)
        {
            if (item == null)
                return;

            if (item.Code == PrerequisiteCode.PowerShell7.ToString())
            {
                await OpenExternalLink(item);
                return;
            }

            if (item.Code == PrerequisiteCode.ModulePowerBI.ToString())
            {
                await InstallPowerShellModule(item);
                return;
            }

            if (item.Code == PrerequisiteCode.DataGatewayService.ToString())
            {
                await OpenExternalLink(item);
                return;
            }
        }

        /// <summary>
        /// UseShellExecute makes the shell open the address with its default handler instead of
        /// trying to run it as an executable. Failures are shown in an error dialog instead of
        /// propagating.
        /// </summary>
        private async Task OpenExternalLink(PrerequisiteItem item)
        {
            string? link = item.CommandArgument;
            if (string.IsNullOrWhiteSpace(link))
                return;

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = link,
                    UseShellExecute = true
                });
            }
            catch(Exception ex)
            {
                await _dialog.ShowErrorAsync("Errore", "Impossibile aprire il link." + Environment.NewLine + ex.Message);
            }
        }

        /// <summary>
        /// Opens a report window bound to this view model and runs the setup script, streaming each
        /// output line into OperationOutput. The window is closed on success, cancellation or
        /// error; finally covers the early returns and the catch.
        /// </summary>
        private async Task InstallPowerShellModule(PrerequisiteItem item)
        {
            OperationReportWindow? logWindow = null;
            try
            {
                ClearOperationOutput();
                OperationTitle = "Installazione modulo PowerShell per Data Gateway";
                // A source that is already cancelled is renewed, so the new run does not stop at
                // once.
                if (_cts.IsCancellationRequested)
                    _cts = new CancellationTokenSource();

                logWindow = new OperationReportWindow
                {
                    DataContext = this,
                    Owner = Application.Current.MainWindow
                };
                logWindow.IsOperationRunning = true;
                // The window's cancel event cancels the token passed to the script below.
                logWindow.CancelRequested += (_, __) => CancelOperation();
                logWindow.Show();

                progress.Begin("Installazione modulo PowerShell in corso...");

                var extractedScript = await UtilPowershell.ExtractPowerShellScript("DataGatewayModuleSetup.ps1");
                var scriptPath = extractedScript.Path;

                if (!File.Exists(scriptPath))
                {
                    progress.End();
                    await _dialog.ShowErrorAsync(
                        "Installazione modulo per installazione Data Gateway",
                        "Impossibile creare il file temporaneo per lo script di installazione");
                    return;
                }

                // Only standard output lines reach the log, since no error handler is given. A
                // false result is reported as cancellation.
                bool ok = await UtilPowershell.RunScriptAsync(scriptPath, 
                    _cts.Token,                     
                    errorLineHandler: null,
                    outputLineHandler: AppendLine);

                if (!ok)
                {
                    progress.End();
                    await _dialog.ShowWarningAsync("Installazione modulo", "Operazione annullata.");
                    return;
                }

                if (logWindow is not null)
                    logWindow.IsOperationRunning = false;

                progress.End();


                if (logWindow is not null)
                    logWindow.Close();

                await _dialog.ShowInfoAsync(
                    "Installazione modulo",
                    "Installazione del modulo PowerShell completata con successo.");
            }
            catch (System.Exception ex)
            {
                progress.End();
                await _dialog.ShowErrorAsync(
                    "Errore installazione",
                    "Errore durante l'installazione del modulo PowerShell:" + Environment.NewLine +
                    ex.Message);
            }
            finally
            {
                if (logWindow is not null && logWindow.IsVisible)
                    logWindow.Close();
            }
        }

        /// <summary>
        /// Writes the accumulated OperationOutput to a text file named with a yyyyMMdd_HHmmss
        /// timestamp, defaulting to the desktop, then offers to open it with the default program.
        /// </summary>
        private async Task SaveLogAsync()
        {
            try
            {
                string fileName = $"DataGatewayModuleInstallLog_{DateTime.Now:yyyyMMdd_HHmmss}.txt";

                SaveFileDialog sfd = new SaveFileDialog
                {
                    FileName = fileName,
                    Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };

                // ShowDialog returns false or null when the user cancels, so the file is written
                // only after an explicit save.
                if (sfd.ShowDialog() == true)
                {
                    Mouse.SetCursor(Cursors.Wait);

                    File.WriteAllText(sfd.FileName, OperationOutput);

                    bool openLog = await _dialog.ConfirmAsync(
                        "Salvataggio log installazione", "Si desidera aprire il log di installazione?");

                    if (openLog)
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = sfd.FileName,
                            UseShellExecute = true
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                await _dialog.ShowErrorAsync(
                    "Salvataggio log installazione",
                    "Si è verificato un errore durante il salvataggio del log." + Environment.NewLine +
                    ex.Message);
            }
            finally
            {
                Mouse.SetCursor(Cursors.Arrow);
            }
        }


        #endregion

        #region Operazioni Comuni



        /// <summary>
        /// Cancels the current token, then installs a new source so later runs start uncancelled;
        /// the running script keeps the cancelled token it was given. Progress is ended here as
        /// well.
        /// </summary>
        public void CancelOperation()
        {
            _cts?.Cancel();
            _cts = new CancellationTokenSource();

            progress.End();
        }


        /// <summary>
        /// Script output can arrive off the UI thread, so the append is marshalled synchronously to
        /// the dispatcher. With no current application the text is dropped, though PropertyChanged
        /// is still raised.
        /// </summary>
        private void AppendLine(string text)
        {

            if(Application.Current?.Dispatcher?.CheckAccess() == true)
            {
                OperationOutput += text + Environment.NewLine;
            }
            else
            {
                Application.Current?.Dispatcher?.Invoke(() => OperationOutput += text + Environment.NewLine);
            }
        
            Notify(nameof(OperationOutput));
        }

        /// <summary>
        /// Resets the log before each install, so a saved log holds only the latest run.
        /// </summary>
        private void ClearOperationOutput()
        {
            OperationOutput = string.Empty;
            Notify(nameof(OperationOutput));
        }

        /// <summary>
        /// Callers pass names with nameof; the CallerMemberName default applies only when Notify is
        /// called from inside a property.
        /// </summary>
        private void Notify([CallerMemberName] string name = null!)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        #endregion
    }
}
