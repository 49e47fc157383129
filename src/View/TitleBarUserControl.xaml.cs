/*
 * Title bar that gives its new view model close, maximize and minimize actions, each acting on
 * whichever window contains the control. The maximize action toggles between Maximized and Normal.
 * It raises SetWindowSize with true when it maximizes and false when it restores, and EntryView
 * uses that to update its view model.
 */
using PathRecorder.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PathRecorder.View
{
    /// <summary>
    /// TitleBarUserControl.xaml 的交互逻辑
    /// </summary>
    public partial class TitleBarUserControl : UserControl
    {
        public TitleBarUserControl()
        {
            InitializeComponent();
            TitleBarUserControlViewModel titleBarUserControlViewModel = new TitleBarUserControlViewModel();

            this.DataContext = titleBarUserControlViewModel;
            // Each action is filled only if the view model has none, so one already set there is
            // kept.
            if (titleBarUserControlViewModel.CloseAction == null) 
            { 
                titleBarUserControlViewModel.CloseAction = new Action(ActionBtnClose);

            }
            if (titleBarUserControlViewModel.MaximizeAction == null)
            {
                titleBarUserControlViewModel.MaximizeAction = new Action(ActionBtnMaximize);
            }
            if (titleBarUserControlViewModel.MinimizeAction == null)
            {
                titleBarUserControlViewModel.MinimizeAction = new Action(ActionBtnMinimize);
            }
            
        }
        public event EventHandler<bool> SetWindowSize;
        private void ActionBtnMaximize()
        {
            // The window is looked up on each call, so the control must sit inside a window before
            // any button is used.
            if (System.Windows.Window.GetWindow(this).WindowState == WindowState.Maximized)
            {
                System.Windows.Window.GetWindow(this).WindowState = WindowState.Normal;
                SetWindowSize?.Invoke(this, false);
            }
            else
            {
                System.Windows.Window.GetWindow(this).WindowState = WindowState.Maximized;
                SetWindowSize?.Invoke(this, true);

            }
        }

        private void ActionBtnMinimize()
        { 
            System.Windows.Window.GetWindow(this).WindowState = WindowState.Minimized;
        }
        private void ActionBtnClose()
        {
            System.Windows.Window.GetWindow(this).Close();
        }
    }
}
