using HelixToolkit.Wpf;
using PathRecorder.Common.BRARIBEX;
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
            CoordinateSystemViewport3D.Children.Add(new ModelVisual3D() { Content = BRARIBEX3DModelLoader.ArrowModel() });
        }

        /// <summary>
        /// Keeps the main camera inside its limits and turns the coordinate-system and area
        /// viewports with it.
        /// </summary>
        private void MainViewport3D_CameraChanged(object sender, RoutedEventArgs e)
        {
            if (!(MainViewport3D.Camera is ProjectionCamera camera))
            {
                return;
            }
            Point3D position = new Point3D(LimitRange(camera.Position.X, positionLimit),
                LimitRange(camera.Position.Y, positionLimit), LimitRange(camera.Position.Z, positionLimit));
            Vector3D lookDirection = new Vector3D(LimitRange(camera.LookDirection.X, lookDirectionLimit),
                LimitRange(camera.LookDirection.Y, lookDirectionLimit), LimitRange(camera.LookDirection.Z, lookDirectionLimit));
            // Setting a changed value raises this event again, so only a value past a limit is set.
            if (position != camera.Position)
            {
                camera.Position = position;
            }
            if (lookDirection != camera.LookDirection)
            {
                camera.LookDirection = lookDirection;
            }

            if (CoordinateSystemViewport3D.Camera is ProjectionCamera axisCamera)
            {
                // The arrows stay at the centre: the camera looks at the origin from 30 away.
                Vector3D direction = lookDirection;
                direction.Normalize();
                axisCamera.LookDirection = direction * 30;
                axisCamera.Position = new Point3D() - direction * 30;
                axisCamera.UpDirection = camera.UpDirection;
            }
            foreach (HelixViewport3D viewport in listViewPorts)
            {
                if (viewport.Camera is ProjectionCamera areaCamera)
                {
                    areaCamera.LookDirection = lookDirection;
                }
            }
        }

        /// <summary>
        /// Clamps to plus or minus range, e.g. with range 100, 150 becomes 100 and -150 becomes
        /// -100.
        /// </summary>
        private double LimitRange(double data, double range)
        {
            double retValue = data;

            if (Math.Abs(data) > range)
            {
                retValue = range;
                if (data < 0)
                {
                    retValue = -range;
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
