/*
 * Log-extraction dialog whose view model does the work and closes the window through its Close
 * delegate. The constructor also starts an endlessly repeating loading animation on loadingImage
 * by swapping the image's Source through a sequence of frame images. Callers begin the extraction
 * by calling StartExtractLog after construction.
 */
using PathRecorder.ViewModels;
using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace PathRecorder.View.Dialog
{
    /// <summary>
    /// ExtractLogDialog.xaml 的交互逻辑
    /// </summary>
    public partial class ExtractLogDialog : Window
    {
        private ExtractLogDialogViewModel extractLogDialogViewModel;
        public ExtractLogDialog()
        {
            InitializeComponent();
            extractLogDialogViewModel = new ExtractLogDialogViewModel();
            // Lets the view model close this window itself.
            extractLogDialogViewModel.Close = Close;

            DataContext = extractLogDialogViewModel;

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
            // i runs from 0 through 88 inclusive, giving 89 frames named Icon_Loading_00000.png to
            // Icon_Loading_00088.png, because the {i:00000} format pads to five digits.
            for (int i = 0; i <= keyCount; i++)
            {
                // Frame i appears at 33*i ms, so the last key sits at 88*33 = 2904 ms, which ends
                // each cycle before the storyboard repeats.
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


        internal void StartExtractLog()
        {
            extractLogDialogViewModel?.StartExtracting();
        }
    }
}
