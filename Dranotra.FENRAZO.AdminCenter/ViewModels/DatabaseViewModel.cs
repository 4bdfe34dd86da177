/*
 * Lists the company databases found on this instance, each joined by name to the licence's
 * registered databases, and lets the user activate, deactivate or connection-test them. Activation
 * checks the company data and creates a read-only SQL login granted on that one database. It then
 * registers licence and database, follows the provisioning job and writes an extended property
 * holding the licence number; deactivation undoes these in reverse. _envInfo, set by each load, is
 * required by every action. Activation and deactivation reload the list at the end unless they
 * return early.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Dranotra.FENRAZO.AdminCenter.Common;
using Dranotra.FENRAZO.AdminCenter.Domain;
using Dranotra.FENRAZO.AdminCenter.Infrastructure;
using Dranotra.FENRAZO.AdminCenter.Services;

namespace Dranotra.FENRAZO.AdminCenter.ViewModels
{
    /// <summary>
    /// View model for the database page: lists the company databases of this instance with their
    /// Business Intelligence state, activates and deactivates them and tests their connection.
    /// </summary>
    public class DatabaseViewModel : INotifyPropertyChanged
    {
        #region Fields

        private readonly IProgressService progress;
        private readonly IDialogService _dialog;

        /// <summary>
        /// Each view model has its own client and environment reader.
        /// </summary>
        private DranotraFENRAZOClient _client = new DranotraFENRAZOClient();
        private DranotraEnvironment _dranotraEnv = new DranotraEnvironment();
        /// <summary>
        /// Set by LoadDatabasesAsync; the actions throw while it is still null, as happens when the
        /// first load failed before reading it.
        /// </summary>
        private DranotraEnvironmentInfo? _envInfo;

        #endregion

        public event PropertyChangedEventHandler? PropertyChanged;

        public ObservableCollection<DranotraDatabase> Databases { get; } = new();

        public ICommand RefreshCommand { get; }
        public ICommand ActivateCommand { get; }
        public ICommand TestConnectionCommand { get; }

        public DatabaseViewModel(IProgressService progress, IDialogService dialog)
        {
            RefreshCommand = new RelayCommand(async _ => await LoadDatabasesAsync());
            ActivateCommand = new RelayCommand(async parameter => await ActivateOrDeactivateAsync(parameter as DranotraDatabase));
            TestConnectionCommand = new RelayCommand(async parameter => await TestConnectionAsync(parameter as DranotraDatabase));

            this.progress = progress;
            _dialog = dialog;

            // The first load starts without being awaited, and its own catch shows any failure.
            _ = LoadDatabasesAsync();
        }

        /// <summary>
        /// One row per company database of the instance; its state comes from the database of the
        /// same name that the licence has registered, and a database without one is not active.
        /// </summary>
        private async Task LoadDatabasesAsync()
        {
            try
            {
                progress.Begin("Caricamento elenco database...");

                // Environment info is refreshed on every load, before the service call that needs
                // its licence number.
                _envInfo = _dranotraEnv.GetEnvironmentInfo();
                var localNames = _dranotraEnv.ListDranotraDBName();
                var registered = await _client.ListDatabases(_envInfo.LicenseNumber);

                Databases.Clear();
                foreach (var name in localNames)
                {
                    // Names match without case. A local database with no registered entry gets a
                    // null detail, so it is inactive with no provisioning status.
                    var detail = registered.FirstOrDefault(d => string.Equals(d.DatabaseName, name, StringComparison.OrdinalIgnoreCase));
                    var database = new DranotraDatabase
                    {
                        DatabaseName = name,
                        IsActive = detail?.IsActive ?? false,
                        ProvisioningStatus = detail?.ProvisioningStatus
                    };
                    // A row in progress shows "Attivazione in corso" with its button disabled.
                    // Otherwise an active row shows "Attivo" and offers "Disattiva", and an
                    // inactive one offers "Attiva".
                    database.Status = database.IsInProgress ? "Attivazione in corso" : database.IsActive ? "Attivo" : "Non attivo";
                    database.ButtonActivateText = database.IsActive ? "Disattiva" : "Attiva";
                    database.ButtonActivateEnabled = !database.IsInProgress;
                    Databases.Add(database);
                }
            }
            catch (Exception ex)
            {
                await _dialog.ShowExceptionAsync("Caricamento elenco database", ex);
            }
            finally
            {
                // Raised even after a failure, so bindings on Databases refresh in every case.
                Notify(nameof(Databases));
                progress.End();
            }
        }

        private async Task ActivateOrDeactivateAsync(DranotraDatabase? database)
        {
            // A null row, or a row without a name, does nothing.
            if (database?.DatabaseName == null)
                return;

            if (database.IsActive)
                await DeactivateAsync(database.DatabaseName);
            else
                await ActivateAsync(database.DatabaseName);
        }

        /// <summary>
        /// Checks the company data, creates the read-only SQL login, registers licence and database,
        /// follows the provisioning job and marks the database with the licence number.
        /// </summary>
        private async Task ActivateAsync(string databaseName)
        {
            // Company data is checked before asking for confirmation, so an invalid company never
            // reaches the confirm dialog; the warning text comes from GetValidationMessage.
            var company = _dranotraEnv.GetCompanyInfo(databaseName);
            if (!company.IsValid)
            {
                await _dialog.ShowWarningAsync("Attivazione database", company.GetValidationMessage());
                return;
            }

            if (!await _dialog.ConfirmAsync("Attivazione database",
                    $"Attivare l'ambiente Business Intelligence per il database {databaseName} ({company.CompanyName})?"))
                return;

            // step is updated before each stage begins, so the exception dialog is titled with the
            // stage that failed.
            string step = "Creazione utente SQL in sola lettura";
            try
            {
                progress.Begin($"Attivazione database {databaseName} in corso...");
                // Throwing inside try shows a missing environment as a dialog rather than an
                // unhandled error.
                var envInfo = _envInfo ?? throw new InvalidOperationException("Informazioni sull'installazione non disponibili.");

                // The login is created through the connection string without a database name, then
                // given rights on this database only; the grant needs the login to exist first.
                var (loginName, password) = GetReadonlyLogin(envInfo);
                string masterConnectionString = DranotraEnvironment.GetConnectionString();
                SqlReadonlyProvisioner.CreateSqlLoginUser(masterConnectionString, loginName, password);
                SqlReadonlyProvisioner.GrantReadOnlyToSingleDb(masterConnectionString, loginName, databaseName);

                step = "Registrazione licenza";
                // Licence registration runs before each database registration.
                await _client.RegisterLicense(envInfo);

                step = "Registrazione database";
                var response = await _client.RegisterDatabase(envInfo, company);

                step = "Attivazione ambiente Business Intelligence";
                // A response without an operation id passes an empty id to the stream.
                var (isCompleted, errorMessage) = await StreamJobAsync(envInfo, response.OperationId);
                if (!isCompleted)
                {
                    // Returning here skips the extended property and the reload at the end of the
                    // method, as declining the confirmation does; finally still ends progress.
                    await _dialog.ShowErrorAsync(step, errorMessage ?? string.Empty);
                    return;
                }

                step = "Impostazione proprietà estesa del database";
                // The property goes on the company database itself. Its name comes from the
                // company info and broker GUID, its value is the licence number, and
                // DeactivateAsync derives the same name to remove it.
                using (var helper = new ExtendedPropertyHelper(DranotraEnvironment.GetConnectionString(databaseName)))
                {
                    await helper.SetAsync(Constants.ExtPropertyDbSchema, Constants.ExtPropertyDbTable,
                        company.GetExtendedProperty(envInfo.SqlServerBrokerGuid), envInfo.LicenseNumber);
                }

                await _dialog.ShowInfoAsync("Attivazione database", $"Ambiente Business Intelligence attivato per il database {databaseName}.");
            }
            catch (Exception ex)
            {
                await _dialog.ShowExceptionAsync(step, ex);
            }
            finally
            {
                progress.End();
            }

            // Reached after success or after a caught exception, so the rows reflect the service's
            // current state.
            await LoadDatabasesAsync();
        }

        /// <summary>
        /// Unregisters the database, follows the job when the service starts one, then removes the
        /// read-only user from the database and the licence mark.
        /// </summary>
        private async Task DeactivateAsync(string databaseName)
        {
            if (!await _dialog.ConfirmAsync("Disattivazione database",
                    $"Disattivare l'ambiente Business Intelligence per il database {databaseName}?"))
                return;

            string step = "Disattivazione ambiente Business Intelligence";
            try
            {
                progress.Begin($"Disattivazione database {databaseName} in corso...");
                var envInfo = _envInfo ?? throw new InvalidOperationException("Informazioni sull'installazione non disponibili.");
                // Only the database name is filled in; this object feeds both the unregister
                // request and the extended-property name.
                var company = new DranotraCompanyInfo { DbName = databaseName };

                var response = await _client.UnregisterDatabase(envInfo, company);
                // No operation id means the service started no job, so cleanup follows at once.
                if (!string.IsNullOrEmpty(response.OperationId))
                {
                    var (isCompleted, errorMessage) = await StreamJobAsync(envInfo, response.OperationId);
                    if (!isCompleted)
                    {
                        await _dialog.ShowErrorAsync(step, errorMessage ?? string.Empty);
                        return;
                    }
                }

                step = "Rimozione utente SQL in sola lettura";
                // The login name is derived again by GetReadonlyLogin, so it matches the one
                // created at activation as long as server name and broker GUID are unchanged.
                SqlReadonlyProvisioner.RemoveReadOnlyFromSingleDb(DranotraEnvironment.GetConnectionString(), GetReadonlyLogin(envInfo).LoginName, databaseName);

                step = "Rimozione proprietà estesa del database";
                // A using declaration: the helper is disposed when the try block ends, after the
                // delete.
                using var helper = new ExtendedPropertyHelper(DranotraEnvironment.GetConnectionString(databaseName));
                string propertyName = company.GetExtendedProperty(envInfo.SqlServerBrokerGuid);
                // The delete runs only when the property exists, so a database whose property is
                // already gone still finishes deactivation.
                if (await helper.ExistsAsync(Constants.ExtPropertyDbSchema, Constants.ExtPropertyDbTable, propertyName))
                {
                    await helper.DeleteAsync(Constants.ExtPropertyDbSchema, Constants.ExtPropertyDbTable, propertyName);
                }
            }
            catch (Exception ex)
            {
                await _dialog.ShowExceptionAsync(step, ex);
            }
            finally
            {
                progress.End();
            }

            await LoadDatabasesAsync();
        }

        private async Task TestConnectionAsync(DranotraDatabase? database)
        {
            if (database?.DatabaseName == null)
                return;

            try
            {
                progress.Begin($"Test connessione al database {database.DatabaseName}...");
                var envInfo = _envInfo ?? throw new InvalidOperationException("Informazioni sull'installazione non disponibili.");

                // The service performs the test. A failure it reports becomes a warning with its
                // message, while a failed call becomes an exception dialog.
                var response = await _client.TestConnection(envInfo, database.DatabaseName);
                if (response.IsSuccess)
                    await _dialog.ShowInfoAsync("Test connessione database", $"Connessione al database {database.DatabaseName} riuscita.");
                else
                    await _dialog.ShowWarningAsync("Test connessione database", response.Message ?? string.Empty);
            }
            catch (Exception ex)
            {
                await _dialog.ShowExceptionAsync("Test connessione database", ex);
            }
            finally
            {
                progress.End();
            }
        }

        /// <summary>
        /// Follows a provisioning job, reporting its percent and message to the progress service.
        /// </summary>
        private Task<(bool IsCompleted, string? ErrorMessage)> StreamJobAsync(DranotraEnvironmentInfo envInfo, string? operationId)
            => _client.StreamJobProgressAsync(envInfo.LicenseNumber, operationId ?? string.Empty,
                (percent, message) => progress.ReportWithProgress(message, percent));

        /// <summary>
        /// The read-only login that the service uses, derived from "MACHINE\INSTANCE" (the default
        /// instance has none) and the broker GUID: the service derives the same pair from the
        /// SqlServerName and SqlServerGuid of each request.
        /// </summary>
        private static (string LoginName, string Password) GetReadonlyLogin(DranotraEnvironmentInfo envInfo)
        {
            // Splits at most once: "SRV01\SQLEXPRESS" gives machine SRV01 and instance SQLEXPRESS,
            // and "SRV01" gives an empty instance. Any further backslash stays in the instance.
            var parts = envInfo.SqlServerName.Split('\\', 2);
            string machine = parts[0];
            string instance = parts.Length > 1 ? parts[1] : string.Empty;

            // As the tests show, the login name is the SHA-256 of the upper-cased
            // "SRV01\SQLEXPRESS|" as 64 hex digits, and the password has 20 characters. Both come
            // out the same on every call for the same environment.
            return (SqlReadonlyProvisioner.ComputeHex(machine, instance),
                SqlPasswordGenerator.Generate(machine, instance, envInfo.SqlServerBrokerGuid.ToString()));
        }

        private void Notify([CallerMemberName] string name = null!)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
