/*
 * Main window that builds its view model from the direct-show flag, an IP or path, and a port, and
 * hosts a Visual3DView page in subPage. It opens either maximized or at the primary screen size
 * less 100 pixels. It toggles maximize on a title-bar double-click when resizing is allowed and
 * loops a loading animation on playBtnImage. Tab changes send the selected header text to the view
 * model, and closing the window calls the view model's Close.
 */
using PathRecorder.Model;
using PathRecorder.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;


namespace PathRecorder.View
{
    /// <summary>
    /// MainView.xaml 的交互逻辑
    /// </summary>
    public partial class MainView : Window
    {
        MainViewModel mainViewModel;

        public MainView(bool windowIsMax, bool directShow, string ipOrPath, string port = "")
        {
            InitializeComponent();
            MaxHeight = SystemParameters.MaximumWindowTrackHeight;

            mainViewModel = new MainViewModel(directShow, ipOrPath, port);
            this.DataContext = mainViewModel;
            if (windowIsMax)
            {
                GetWindow(this).WindowState = WindowState.Maximized;
            }
            else
            {
                Width = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width - 100;
                Height = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height - 100;
            }

            subPage.Navigate(new Visual3DView());
            TitleBar.MouseLeftButtonDown += (s, e) =>
            {
                // ClickCount 2 marks a double-click. Windows with NoResize or CanMinimize never
                // toggle.
                if (e.ClickCount == 2)
                {
                    if (ResizeMode == ResizeMode.CanResize || ResizeMode == ResizeMode.CanResizeWithGrip)
                    {
                        SwitchState();
                    }
                }
            };


            var loadingStoryBoard = new System.Windows.Media.Animation.Storyboard{
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            // 创建 ObjectAnimationUsingKeyFrames
            var animation = new System.Windows.Media.Animation.ObjectAnimationUsingKeyFrames();
            System.Windows.Media.Animation.Storyboard.SetTarget(animation, playBtnImage);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(animation, new PropertyPath("(Image.Source)"));

            // 添加关键帧
            int keyCount = 88;
            // Frames 0 to 88 inclusive, 33 ms apart; the last key at 2904 ms ends a cycle before
            // the forever repeat.
            for (int i = 0; i <= keyCount; i++)
            {
                int keyValue = 33 * i;
                var keyFrame = new System.Windows.Media.Animation.DiscreteObjectKeyFrame
                {
                    KeyTime = TimeSpan.FromMilliseconds(keyValue),
                    Value = new BitmapImage(new Uri($"View/Res/Assets/Icon_loading_dialog/Icon_Loading_{i:00000}.png", UriKind.Relative))
                };
                animation.KeyFrames.Add(keyFrame);
            }

            loadingStoryBoard.Children.Add(animation);
            loadingStoryBoard.Begin();
        }

        private void SwitchState()
        {
            // A Minimized window is left unchanged; only Normal and Maximized swap.
            switch (this.WindowState)
            {
                case WindowState.Normal:
                    {
                        this.WindowState = WindowState.Maximized;
                        break;
                    }
                case WindowState.Maximized:
                    {
                        this.WindowState = WindowState.Normal;
                        break;
                    }
            }
        }


        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the user drag the window by pressing the left button anywhere this event
            // reaches.
            DragMove(); // 实现窗口拖动
        }


        private void Window_OnContentRendered(object sender, EventArgs e)
        {
            this.InvalidateVisual();
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            (this.DataContext as MainViewModel).Close();
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from nested selectors such as ComboBox or ListBox, and
            // checking the source keeps those from counting as a tab change.
            if (e.Source is TabControl)
            {
                TabItem selectedTabItem = MainViewTabControl.SelectedItem as TabItem;
                // Header is cast to string, so each tab header must be plain text.
                mainViewModel.SetTabName((string)selectedTabItem.Header);
            }
        }
    }
}
