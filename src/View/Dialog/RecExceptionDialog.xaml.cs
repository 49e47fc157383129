/*
 * Message dialog whose title, content, type and button labels live in its view model, and
 * UpdateDialog can change them while the window stays open. The view model closes it through
 * DoClose, which sets DialogResult first so a ShowDialog caller receives the confirm or cancel
 * choice.
 */
using PathRecorder.ViewModels;
using System.Windows;
using System.Windows.Controls;
using static PathRecorder.ViewModels.RecExceptionDialogViewModel;

namespace PathRecorder.View.Dialog
{
    /// <summary>
    /// RecExceptionDialog.xaml 的交互逻辑
    /// </summary>
    public partial class RecExceptionDialog : Window
    {
        private RecExceptionDialogViewModel recExceptionDialogViewModel;

        public RecExceptionDialog(string title, string content, RecExceptionDialogViewModel.DialogType dialogType, string btnConfirm, string btnCancel)
        {
            InitializeComponent();
            recExceptionDialogViewModel = new RecExceptionDialogViewModel(title, content, dialogType, btnConfirm, btnCancel);
            recExceptionDialogViewModel.Close = DoClose;

            DataContext = recExceptionDialogViewModel;
        }

        internal DialogType GetDialogType()
        {
            // The field is set in the constructor, so .Value is read from a present view model
            // here.
            return (recExceptionDialogViewModel?.GetDialogType()).Value;
        }

        internal void UpdateDialog(string title, string content, RecExceptionDialogViewModel.DialogType dialogType, string btnConfirm, string btnCancel)
        {
            recExceptionDialogViewModel?.UpdateDialog(title, content, dialogType, btnConfirm, btnCancel);
        }

        private void DoClose(bool dialogResult)
        {
            // WPF allows DialogResult to be set only on a window opened with ShowDialog and throws
            // otherwise.
            DialogResult = dialogResult;
            Close();
        }
    }
}
