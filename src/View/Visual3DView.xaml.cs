using HelixToolkit.Wpf;
using PathRecorder.ViewModels;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace PathRecorder.View
{
    /// <summary>
    /// Visual3DView.xaml 的交互逻辑
    /// </summary>
    public partial class Visual3DView : Page
    {
        public List<HelixViewport3D> listViewPorts;
        const double positionLimit = 100;       //位置硬性边界
        const double lookDirectionLimit = 50;   //视角硬性边界

        public Visual3DView()
        {
            InitializeComponent();
            // All instances share the single view model from GetInstance, so state carries over
            // between pages.
            DataContext = Visual3DViewModel.GetInstance();

            // Holds the four area viewports in order BS1 to BS4, so an index maps to an area.
            listViewPorts = new List<HelixToolkit.Wpf.HelixViewport3D> { BS1AreaViewport, BS2AreaViewport, BS3AreaViewport, BS4AreaViewport };
        }

        /// <summary>
        /// Clamps to plus or minus positionLimit, e.g. 150 becomes 100 and -150 becomes -100; the
        /// range argument has no effect.
        /// </summary>
        private double LimitRange(double data, double range)
        {
            double retValue = data;

            if (Math.Abs(data) > positionLimit)
            {
                retValue = positionLimit;
                if (data < 0)
                {
                    retValue = -100;
                }
            }

            return retValue;
        }


        private void BtnResetClick(object sender, RoutedEventArgs e)
        {
            MainViewport3D.ResetCamera();
        }
    }
}
