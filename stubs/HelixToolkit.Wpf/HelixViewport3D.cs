// Stand-in for HelixToolkit.Wpf, which no registry here serves: a plain renderer with only what
// Path Recorder's code and views use. HelixViewport3D is a WPF Viewport3D with a default camera,
// ResetCamera() and a CameraChanged event; it has none of the library's mouse navigation.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Media3D;

[assembly: XmlnsDefinition("http://helix-toolkit.org/wpf", "HelixToolkit.Wpf")]

namespace HelixToolkit.Wpf
{
    public class HelixViewport3D : Viewport3D
    {
        public static readonly RoutedEvent CameraChangedEvent = EventManager.RegisterRoutedEvent(
            "CameraChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(HelixViewport3D));

        public event RoutedEventHandler CameraChanged
        {
            add { AddHandler(CameraChangedEvent, value); }
            remove { RemoveHandler(CameraChangedEvent, value); }
        }

        public HelixViewport3D()
        {
            Camera = new PerspectiveCamera();
            ResetCamera();
        }

        /// <summary>
        /// Puts the camera back above and in front of the origin, looking at it.
        /// </summary>
        public void ResetCamera()
        {
            if (Camera is PerspectiveCamera camera)
            {
                camera.Position = new Point3D(0, 20, 40);
                camera.LookDirection = new Vector3D(0, -20, -40);
                camera.UpDirection = new Vector3D(0, 1, 0);
                camera.FieldOfView = 60;
            }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == CameraProperty)
            {
                if (e.OldValue is Camera oldCamera && !oldCamera.IsFrozen)
                {
                    oldCamera.Changed -= OnCameraChanged;
                }
                if (e.NewValue is Camera newCamera && !newCamera.IsFrozen)
                {
                    newCamera.Changed += OnCameraChanged;
                }
                OnCameraChanged(this, EventArgs.Empty);
            }
        }

        private void OnCameraChanged(object sender, EventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(CameraChangedEvent, this));
        }
    }
}
