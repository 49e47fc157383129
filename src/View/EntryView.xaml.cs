/*
 * Entry window that sizes itself to the primary screen less 100 pixels each way and passes the
 * title bar's maximize state to its view model. The left mouse button drags it, and closing it
 * calls the view model's Close.
 */
using HelixToolkit.Wpf;
using PathRecorder.ViewModels;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;


namespace PathRecorder.View
{
    public partial class EntryView : Window
    {
        private EntryViewModel entryViewModel;

        public EntryView()
        {
            InitializeComponent();
            TitleBar.SetWindowSize += OnSetWindowSize;
            entryViewModel = new EntryViewModel();
            this.DataContext = entryViewModel;
            // Caps the height at the largest size the system lets a window be dragged to.
            MaxHeight = SystemParameters.MaximumWindowTrackHeight;
            Width = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width -100;
            // For example, a 1920x1080 primary screen gives a 1820x980 window.
            Height = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height- 100;

        }

        private void OnSetWindowSize(object sender, bool isMax)
        {
            entryViewModel?.SetWindowMax(isMax);

        }
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be down, so this check keeps it from being
            // called otherwise.
            if (e.LeftButton == MouseButtonState.Pressed) 
            {
                DragMove(); 
            }
        }


        private void Window_OnContentRendered(object sender, EventArgs e)
        {
            this.InvalidateVisual();
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            (this.DataContext as EntryViewModel).Close();
        }
    }
    
}
