using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Dranotra.FENRAZO.AdminCenter.Models;

/// <summary>
/// Rappresenta un pre-requisito verificato
/// </summary>
public class PrerequisiteItem : INotifyPropertyChanged
{
    /// <summary>
    /// The status holds either a glyph entity or plain text. Which one determines how it is shown.
    /// </summary>
    private string _status = string.Empty;   // "&#xE001;", "&#xE002;", "OK", "KO", "&#xE59F;"
    private string _name = string.Empty;
    private string _message = string.Empty;
    private bool _isSatisfied;
    private bool _canExecuteCommand;
    /// <summary>
    /// These fields start empty rather than null, so bindings never receive null before they are
    /// set.
    /// </summary>
    private string _commandButtonText = string.Empty;
    private string _commandArgument = string.Empty;

    /// <summary>
    /// Identificatore univoco del requisito (es. "azure-cli", "gateway")
    /// </summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// Stato del requisito: mdl2 Entity<br/>
    /// "&#xE001;" = Success (verde) ✅<br/>
    /// "&#xE002;" = Error (rosso) ❌<br/> 
    /// "&#xE59F;" = Warning (giallo) ⚠️
    /// </summary>
    public string Status
    {
        get => _status;
        set
        {
            // Change notification is raised on every set, even when the value is the same.
            _status = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Nome del requisito (es. "Azure CLI", "Powerbi.Iotgatewayconnector")
    /// </summary>
    public string Name
    {
        get => _name;
        set
        {
            _name = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Messaggio di stato (es. "Installato correttamente", "Parametri incompleti")
    /// </summary>
    public string Message
    {
        get => _message;
        set
        {
            _message = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Indica se il requisito è soddisfatto
    /// </summary>
    public bool IsSatisfied
    {
        get => _isSatisfied;
        set
        {
            _isSatisfied = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// This is computed and raises no change notification of its own, so bindings to it do not
    /// refresh when IsSatisfied changes.
    /// </summary>
    public bool IsNotSatisfied => !IsSatisfied;

    /// <summary>
    /// Indica se esiste un comando da eseguire per correggere questo requisito
    /// </summary>
    public bool CanExecuteCommand
    {
        get => _canExecuteCommand;
        set
        {
            _canExecuteCommand = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Testo del pulsante comando (es. "Installa", "Configura", "Apri")
    /// </summary>
    public string CommandButtonText
    {
        get => _commandButtonText;
        set
        {
            _commandButtonText = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Parametri da passare al servizio per eseguire il comando.<br/>
    /// Questo potrebbe essere il nome del comando da associare al pulsante
    /// o il parametro da passare al pulsante.
    /// </summary>
    public string CommandArgument
    {
        get => _commandArgument;
        set
        {
            _commandArgument = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the property name, so the setters need no literal strings.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
