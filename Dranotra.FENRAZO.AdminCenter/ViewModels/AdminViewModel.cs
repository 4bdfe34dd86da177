/*
 * Loads the licence's registered databases and runs workspace synchronisation jobs, either for all
 * of them or for one. Each command starts a job through the client, gets an operation id and then
 * follows the job's progress stream. Every event updates the shared progress service and appends a
 * line to OperationOutput. Environment info is read on each load and kept in _envInfo, which
 * per-database synchronisation needs for the licence number. Each Begin on the progress service is
 * matched by End in a finally block, and errors end up in a dialog.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Dranotra.FENRAZO.AdminCenter.Infrastructure;
using Dranotra.FENRAZO.AdminCenter.Infrastructure.DTO.Databases;
using Dranotra.FENRAZO.AdminCenter.Services;

namespace Dranotra.FENRAZO.AdminCenter.ViewModels
{
    /// <summary>
    /// View model for the admin page: synchronises every workspace, or the workspace of one of the
    /// licence's databases, following the job's progress stream.
    /// </summary>
    internal class AdminViewModel : INotifyPropertyChanged
    {
        #region Fields

        private readonly IProgressService progress;
        private readonly IDialogService _dialog;

        /// <summary>
        /// Each view model creates its own client and environment reader.
        /// </summary>
        private DranotraFENRAZOClient _client = new DranotraFENRAZOClient();
        private DranotraEnvironment _dranotraEnv = new DranotraEnvironment();
        /// <summary>
        /// Null until a load reads it; LicenseNumber throws while it is null.
        /// </summary>
        private DranotraEnvironmentInfo? _envInfo;

        #endregion

        public event PropertyChangedEventHandler? PropertyChanged;

        public ObservableCollection<DatabaseDetailResponse> Databases { get; } = new();

        public string OperationOutput { get; private set; } = string.Empty;

        public ICommand RefreshCommand { get; }
        public ICommand SyncAllCommand { get; }
        public ICommand SyncDatabaseCommand { get; }

        public AdminViewModel(IProgressService progress, IDialogService dialog)
        {
            RefreshCommand = new RelayCommand(async _ => await LoadDatabasesAsync());
            SyncAllCommand = new RelayCommand(async _ => await SyncAsync("Sincronizzazione di tutti i workspace",
                () => _client.StartSyncAllWorkspacesAsync(),
                id => _client.StreamSyncAllProgressAsync(id, OnProgress)));
            // A parameter that is not a DatabaseDetailResponse does nothing. LicenseNumber is read
            // inside the lambdas, so a missing environment throws within SyncAsync's try and is
            // shown as a dialog.
            SyncDatabaseCommand = new RelayCommand(async parameter =>
            {
                if (parameter is DatabaseDetailResponse database)
                    await SyncAsync($"Sincronizzazione workspace {database.DatabaseName}",
                        () => _client.StartSyncWorkspaceAsync(LicenseNumber, database.DeviceId, database.DatabaseId),
                        id => _client.StreamSyncWorkspaceProgressAsync(LicenseNumber, id, OnProgress));
            });

            this.progress = progress;
            _dialog = dialog;

            // The load starts without being awaited; its own try/catch reports failures, so the
            // discarded task does not end in an exception.
            _ = LoadDatabasesAsync();
        }

        private string LicenseNumber => _envInfo?.LicenseNumber ?? throw new InvalidOperationException("Informazioni sull'installazione non disponibili.");

        private async Task LoadDatabasesAsync()
        {
            try
            {
                progress.Begin("Caricamento elenco database...");

                _envInfo = _dranotraEnv.GetEnvironmentInfo();
                var databases = await _client.ListDatabases(_envInfo.LicenseNumber);

                // The list is cleared only after the fetch succeeds, so a failed load keeps the
                // previous rows.
                Databases.Clear();
                foreach (var database in databases)
                    Databases.Add(database);
            }
            catch (Exception ex)
            {
                await _dialog.ShowExceptionAsync("Caricamento elenco database", ex);
            }
            finally
            {
                progress.End();
            }
        }

        /// <summary>
        /// Starts a synchronisation job and follows its stream until it completes or fails.
        /// </summary>
        private async Task SyncAsync(string title, Func<Task<Guid?>> start, Func<string, Task<(bool IsCompleted, string? ErrorMessage)>> stream)
        {
            try
            {
                progress.Begin(title + "...");
                // The output of the previous run is cleared before the new one starts.
                OperationOutput = string.Empty;
                Notify(nameof(OperationOutput));

                var operationId = await start();
                // A response without an id deserialises to Guid.Empty: there is no job to follow.
                if (operationId is null || operationId == Guid.Empty)
                {
                    await _dialog.ShowErrorAsync(title, "Il servizio non ha restituito l'identificativo dell'operazione.");
                    return;
                }

                // The stream gets the id in Guid's default hyphenated format.
                var (isCompleted, errorMessage) = await stream(operationId.Value.ToString());
                // Only a completed stream counts as success; a failure without a message shows an
                // empty error text.
                if (isCompleted)
                    await _dialog.ShowInfoAsync(title, "Sincronizzazione completata.");
                else
                    await _dialog.ShowErrorAsync(title, errorMessage ?? string.Empty);
            }
            catch (Exception ex)
            {
                await _dialog.ShowExceptionAsync(title, ex);
            }
            finally
            {
                progress.End();
            }
        }

        private void OnProgress(DranotraFENRAZOClient.SseAdminProgressEvent progressEvent)
        {
            progress.ReportWithProgress(progressEvent.Message, progressEvent.Percent);
            // Each event adds one line: a level printing as Info with message "Copia dati" gives
            // "[Info] Copia dati".
            OperationOutput += $"[{progressEvent.Level}] {progressEvent.Message}" + Environment.NewLine;
            Notify(nameof(OperationOutput));
        }

        private void Notify([CallerMemberName] string name = null!)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
