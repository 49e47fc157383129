/*
 * Exposes close, maximize and minimize as commands that call actions the hosting window sets. An
 * action left null makes its button do nothing, and only the close click is logged.
 */
using System;
using System.Windows.Input;
using PathRecorder.Common;

namespace PathRecorder.ViewModels
{
    /// <summary>
    /// The title bar's buttons; the hosting control fills in what each action does.
    /// </summary>
    class TitleBarUserControlViewModel : ViewModelBase
    {
        private const string TAG = "TitleBarUserControlViewModel";
        private readonly LoggerAPI logger = new LoggerAPI(TAG);

        /// <summary>
        /// Read at click time, so the host can assign or replace these any time after construction.
        /// </summary>
        public Action CloseAction;
        public Action MaximizeAction;
        public Action MinimizeAction;

        public ICommand CloseCommand
        {
            get => new DelegateCommand(obj =>
            {
                logger.WriteLine(LoggerLevel.LOG, "Close click");
                CloseAction?.Invoke();
            });
        }

        public ICommand MaximizeCommand
        {
            get => new DelegateCommand(obj => MaximizeAction?.Invoke());
        }

        public ICommand MinimizeCommand
        {
            get => new DelegateCommand(obj => MinimizeAction?.Invoke());
        }
    }
}
