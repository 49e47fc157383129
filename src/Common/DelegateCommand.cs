/*
 * Adapts a pair of delegates to WPF's ICommand. Execute runs the action, and CanExecute asks the
 * optional predicate; a missing predicate means the command is always enabled.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;

namespace PathRecorder.Common
{
    internal class DelegateCommand : ICommand
    {
        private readonly Action<object> executeAction;
        private readonly Func<object, bool> canExecuteFunc;

        public DelegateCommand(Action<object> execute) : this(execute, null)
        {
        }

        /// <summary>
        /// The action is checked here, so Execute always has one to run. canExecute may be null.
        /// </summary>
        public DelegateCommand(Action<object> execute, Func<object, bool> canExecute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException(nameof(execute));
            }
            executeAction = execute;
            canExecuteFunc = canExecute;
        }

        /// <summary>
        /// Handlers are forwarded to CommandManager.RequerySuggested, so WPF re-asks CanExecute
        /// whenever it suggests a requery. Without a predicate the subscription is skipped, because
        /// the answer can never change.
        /// </summary>
        public event System.EventHandler CanExecuteChanged
        {
            add
            {
                if (canExecuteFunc != null)
                {
                    CommandManager.RequerySuggested += value;
                }
            }
            remove
            {
                if (canExecuteFunc != null)
                {
                    CommandManager.RequerySuggested -= value;
                }
            }
        }

        [DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            // With no predicate, every parameter gives true.
            return canExecuteFunc == null || canExecuteFunc(parameter);
        }

        public void Execute(object parameter)
        {
            executeAction?.Invoke(parameter);
        }
    }
}
