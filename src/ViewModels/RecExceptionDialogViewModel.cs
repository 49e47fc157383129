/*
 * Holds the texts and type of the single warning dialog that the main window reuses. UpdateDialog
 * replaces all of them at once, whether from the constructor or on a dialog already open, and each
 * bound property raises its change event so an open window refreshes. Either button reports
 * through Close: true for confirm, false for cancel. The view decides what that does to the
 * window. GetDialogType lets the caller tell which warning is currently showing.
 */
using System;
using System.Windows;
using System.Windows.Input;
using PathRecorder.Common;

namespace PathRecorder.ViewModels
{
    /// <summary>
    /// Title, content and buttons of the dialog the main window shows when the stream is lost or
    /// an export fails; the dialog can be changed in place.
    /// </summary>
    public class RecExceptionDialogViewModel : ViewModelBase
    {
        private const string TAG = "RecExceptionDialogViewModel";
        private readonly LoggerAPI logger = new LoggerAPI(TAG);

        /// <summary>
        /// STREAM_LOST closes itself when frames return, STREAM_LOST_RECORDING asks whether to stop
        /// recording, and EXPORT_FAILED only informs.
        /// </summary>
        public enum DialogType
        {
            STREAM_LOST,
            STREAM_LOST_RECORDING,
            EXPORT_FAILED
        }

        /// <summary>
        /// Set by the view. While it is null, a button click is only logged.
        /// </summary>
        public Action<bool> Close;
        private DialogType mDialogType;

        public RecExceptionDialogViewModel(string title, string content, DialogType dialogType, string btnConfirm, string btnCancel)
        {
            UpdateDialog(title, content, dialogType, btnConfirm, btnCancel);
        }

        private string mTitle;
        public string Title
        {
            get { return mTitle; }
            set
            {
                mTitle = value;
                OnPropertyChanged("Title");
            }
        }

        private string mContent;
        public string Content
        {
            get { return mContent; }
            set
            {
                mContent = value;
                OnPropertyChanged("Content");
            }
        }

        private string mBtnConfirmText;
        public string BtnConfirmText
        {
            get { return mBtnConfirmText; }
            set
            {
                mBtnConfirmText = value;
                OnPropertyChanged("BtnConfirmText");
            }
        }

        private string mBtnCancelText;
        public string BtnCancelText
        {
            get { return mBtnCancelText; }
            set
            {
                mBtnCancelText = value;
                OnPropertyChanged("BtnCancelText");
                // BtnCancelVis is computed from this text, so its change is raised too.
                OnPropertyChanged("BtnCancelVis");
            }
        }

        public Visibility BtnCancelVis
        {
            // An empty or null cancel text hides the button, which gives a one-button dialog such
            // as the connection-lost one.
            get { return string.IsNullOrEmpty(mBtnCancelText) ? Visibility.Collapsed : Visibility.Visible; }
        }

        public ICommand ConfirmCommand
        {
            get => new DelegateCommand(obj =>
            {
                logger.WriteLine(LoggerLevel.LOG, $"Confirm click: {mDialogType}");
                Close?.Invoke(true);
            });
        }

        public ICommand CancelCommand
        {
            get => new DelegateCommand(obj =>
            {
                logger.WriteLine(LoggerLevel.LOG, $"Cancel click: {mDialogType}");
                Close?.Invoke(false);
            });
        }

        public DialogType GetDialogType()
        {
            return mDialogType;
        }

        public void UpdateDialog(string title, string content, DialogType dialogType, string btnConfirm, string btnCancel)
        {
            Title = title;
            Content = content;
            // The type raises no change event; it is read only through GetDialogType and the click
            // logs.
            mDialogType = dialogType;
            BtnConfirmText = btnConfirm;
            BtnCancelText = btnCancel;
        }
    }
}
