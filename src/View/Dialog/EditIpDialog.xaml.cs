/*
 * Dialog for editing an IP address and port. The view model's save request is forwarded to the
 * caller's SetIP delegate, and its close request closes this window.
 */
using PathRecorder.ViewModels;
using System;
using System.Windows;

namespace PathRecorder.View.Dialog
{
    /// <summary>
    /// EditIpDialog.xaml 的交互逻辑
    /// </summary>
    public partial class EditIpDialog : Window
    {
        public Func<string, string, bool> SetIP;

        public EditIpDialog(string ip, string port)
        {
            InitializeComponent();
            var editIpDialogViewModel = new EditIpDialogViewModel(ip,port);

            editIpDialogViewModel.SetIPFromVM = SetIPFromVM;
            editIpDialogViewModel.Close = this.Close;

            DataContext = editIpDialogViewModel;
        }
        private bool SetIPFromVM(string ip, string port)
        {
            // Throws if the caller never assigned SetIP; the bool result goes back to the view
            // model.
            return SetIP.Invoke(ip, port);
        }
    }
}
