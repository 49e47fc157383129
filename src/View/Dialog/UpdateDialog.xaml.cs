/*
 * Update dialog that shows a version and a size and passes control between its view model and the
 * caller. The view model's start request goes out through the StartUpdate delegate, and the caller
 * drives later stages by passing NextAction values to SendAction. The constructor also loops a
 * loading animation on loadingImage from 89 frame images spaced 33 ms apart.
 */
using PathRecorder.ViewModels;
using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace PathRecorder.View.Dialog
{
    /// <summary>
    /// UpdateDialog.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateDialog : Window
    {
        private UpdateDialogViewModel updateDialogViewModel;
        /// <summary>
        /// The caller assigns this before the user can start; StartAction throws if it is null.
        /// </summary>
        public System.Action StartUpdate;

        public UpdateDialog(string version, string size)
        {
            InitializeComponent();
            updateDialogViewModel = new UpdateDialogViewModel(version, size);
            updateDialogViewModel.Close = Close;
            // The view model's start request reaches the caller through StartAction and then
            // StartUpdate.
            updateDialogViewModel.StartAction = StartAction;

            DataContext = updateDialogViewModel;

            var loadingStoryBoard = new System.Windows.Media.Animation.Storyboard
            {
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            // 创建 ObjectAnimationUsingKeyFrames
            var animation = new System.Windows.Media.Animation.ObjectAnimationUsingKeyFrames();
            System.Windows.Media.Animation.Storyboard.SetTarget(animation, loadingImage);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(animation, new PropertyPath("(Image.Source)"));

            // 添加关键帧
            int keyCount = 88;
            // Frames 0 to 88 inclusive; key i sits at 33*i ms, so one cycle ends at 2904 ms and
            // then repeats forever.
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

        internal void SendAction(UpdateDialogViewModel.NextAction action)
        {
            // Hands the caller's next stage to the view model; the field is always set by the
            // constructor.
            updateDialogViewModel?.GoAction(action);
        }

        private void StartAction()
        {
            StartUpdate.Invoke();
        }
    }
}
