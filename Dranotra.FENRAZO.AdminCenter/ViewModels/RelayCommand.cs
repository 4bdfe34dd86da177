/*
 * Adapts a delegate, synchronous or asynchronous, plus an optional enable predicate to WPF's
 * ICommand, so view models can bind controls to lambdas.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Dranotra.FENRAZO.AdminCenter.ViewModels
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _action;
        private readonly Func<object, Task> _asyncAction;
        private readonly Func<object, bool> _canExecute;

        public RelayCommand(Action<object> action,
                            Func<object, bool> canExecute = null)
        {
            _action = action ?? throw new ArgumentNullException(nameof(action));
            _canExecute = canExecute;
        }

        /// <summary>
        /// A lambda that awaits, such as async _ =&gt; await OpenManual(), binds to this overload.
        /// Each instance sets exactly one of the two action fields.
        /// </summary>
        public RelayCommand(Func<object, Task> asyncAction,
                            Func<object, bool> canExecute = null)
        {
            _asyncAction = asyncAction ?? throw new ArgumentNullException(nameof(asyncAction));
            _canExecute = canExecute;
        }

        /// <summary>
        /// With no predicate, the command is always enabled.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;
        /// <summary>
        /// This is async void because ICommand.Execute returns void. An exception reaches the
        /// dispatcher as unhandled instead of a caller.
        /// </summary>
        public async void Execute(object parameter)
        {
            if (_action != null)
                _action(parameter);
            else if (_asyncAction != null)
                await _asyncAction(parameter);
        }

        /// <summary>
        /// Bound controls see CanExecute changes only when WPF requeries, for example after
        /// CommandManager.InvalidateRequerySuggested.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
