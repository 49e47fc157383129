/*
 * Holds the texts and visibilities of an update prompt. It starts with the version, the size and
 * an update button, and the updater drives it afterwards through GoAction. The button only calls
 * StartAction, which the host sets. GoAction then swaps the button for a loading indicator while
 * downloading or installing, and brings the button back after a failure. Every setter raises a
 * change event, so the open dialog follows each step.
 */
using System;
using System.Windows;
using System.Windows.Input;
using PathRecorder.Common;

namespace PathRecorder.ViewModels
{
    /// <summary>
    /// Offers the new version; shows the update's progress as the updater reports it.
    /// </summary>
    class UpdateDialogViewModel : ViewModelBase
    {
        private const string TAG = "UpdateDialogViewModel";
        private readonly LoggerAPI logger = new LoggerAPI(TAG);

        public enum NextAction
        {
            UPDATING,
            INSTALLING,
            FAILED
        }

        public Action Close;
        public Action StartAction;

        public UpdateDialogViewModel(string version, string size)
        {
            // Surrounding whitespace is trimmed from the version; a null version stays null.
            Version = version?.Trim();
            Size = size;
            Message = "A new version is available.";
            // The prompt starts with the update button showing and no loading indicator.
            LoadingVis = Visibility.Collapsed;
            BtnUpdateVis = Visibility.Visible;
        }

        public string Version { get; }
        public string Size { get; }

        private string mMessage;
        public string Message
        {
            get { return mMessage; }
            set
            {
                mMessage = value;
                OnPropertyChanged("Message");
            }
        }

        private Visibility mLoadingVis;
        public Visibility LoadingVis
        {
            get { return mLoadingVis; }
            set
            {
                mLoadingVis = value;
                OnPropertyChanged("LoadingVis");
            }
        }

        private Visibility mBtnUpdateVis;
        public Visibility BtnUpdateVis
        {
            get { return mBtnUpdateVis; }
            set
            {
                mBtnUpdateVis = value;
                OnPropertyChanged("BtnUpdateVis");
            }
        }

        public ICommand UpdateCommand
        {
            get => new DelegateCommand(obj =>
            {
                logger.WriteLine(LoggerLevel.LOG, "Update click");
                StartAction?.Invoke();
            });
        }

        public ICommand CloseCommand
        {
            get => new DelegateCommand(obj => Close?.Invoke());
        }

        /// <summary>
        /// Shows the state the updater has reached; after a failure the update can be tried again.
        /// </summary>
        public void GoAction(NextAction action)
        {
            logger.WriteLine(LoggerLevel.LOG, $"GoAction: {action}");
            // A value outside the enum keeps the previous message, but still gets the visibilities
            // of a running step.
            switch (action)
            {
                case NextAction.UPDATING:
                    Message = "Downloading the update...";
                    break;
                case NextAction.INSTALLING:
                    Message = "Installing the update...";
                    break;
                case NextAction.FAILED:
                    Message = "The update failed.";
                    break;
            }
            // The loading indicator and the update button are always opposites: UPDATING and
            // INSTALLING show loading and hide the button, and FAILED does the reverse.
            LoadingVis = action == NextAction.FAILED ? Visibility.Collapsed : Visibility.Visible;
            BtnUpdateVis = action == NextAction.FAILED ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
