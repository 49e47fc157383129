/*
 * Builds and caches 3D models for a WPF viewport: Init loads four OBJ meshes through
 * HelixToolkit's importer and assembles an axis-arrow group, keeping each in a static field. The
 * area model is retextured with a diffuse image brush and given a light. Each getter returns a
 * CloneCurrentValue copy, so Init must run first; before it every field is null and the getters
 * throw.
 */
using System;
using System.Linq;
using HelixToolkit.Wpf;
using System.Windows.Media.Media3D;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PathRecorder.Common.BRARIBEX
{
    class BRARIBEX3DModelLoader
    {
        static Model3DGroup roverModel;
        static Model3DGroup trackerModel;
        static Model3DGroup baseStationModel;
        static Model3DGroup baseStationAreaModel;
        static Model3DGroup arrowModel;

        /// <summary>
        /// Set only at the end of Init, so if a load throws, the flag stays false and the next Init
        /// call retries all of it.
        /// </summary>
        static bool IsLoaded = false;

        internal static void Init()
        {
            if (IsLoaded)
            {
                return;
            }
            // Three arrows, each 10 units long and starting at the origin: red along X, green
            // along Y and blue along Z. Only each arrow's generated Model is kept.
            arrowModel = new Model3DGroup();

            //have some wrong in this SDK. 3DX draw color is different from third-party library.
            var xaxis = new ArrowVisual3D();
            xaxis.Direction = new Vector3D(1, 0, 0);
            xaxis.Fill = Brushes.Red;
            xaxis.Point1 = new Point3D(0, 0, 0);
            xaxis.Point2 = new Point3D(10, 0, 0);
            arrowModel.Children.Add(xaxis.Model);

            var yaxis = new ArrowVisual3D();
            yaxis.Direction = new Vector3D(0, 1, 0);
            yaxis.Fill = Brushes.Green;
            yaxis.Point1 = new Point3D(0, 0, 0);
            yaxis.Point2 = new Point3D(0, 10, 0);
            arrowModel.Children.Add(yaxis.Model);

            var zaxis = new ArrowVisual3D();
            zaxis.Direction = new Vector3D(0, 0, 1);
            zaxis.Point2 = new Point3D(0, 0, 10);
            zaxis.Fill = Brushes.Blue;
            arrowModel.Children.Add(zaxis.Model);

            // The paths are relative, so they resolve against the process's current directory when
            // Init runs.
            ModelImporter mi = new ModelImporter();
            roverModel = mi.Load("View/Res/Assets/rover.obj");
            trackerModel = mi.Load("View/Res/Assets/tracker.obj");
            baseStationModel = mi.Load("View/Res/Assets/bs.obj");
            baseStationAreaModel = mi.Load("View/Res/Assets/bs2_area.obj");

            //change texture form oringal to new one, new one has diffrent textuer intensity in diffuse matteral
            BitmapImage sourceTexure = new BitmapImage();
            sourceTexure.BeginInit();
            sourceTexure.UriSource = new Uri("View/Res/Assets/DiffuseMask.png", UriKind.Relative);
            sourceTexure.EndInit();
            ImageBrush diffuseMaterialTexure = new ImageBrush(sourceTexure);
            diffuseMaterialTexure.Opacity = 1;

            // The loop casts every child of the imported area model to GeometryModel3D, so the
            // AmbientLight must be added after it; a light in the list would fail the cast.
            DiffuseMaterial material = new DiffuseMaterial(diffuseMaterialTexure);

            // show material in 3Dmodel
            for (int i = 0; i < baseStationAreaModel.Children.Count; i++)
            {
                ((GeometryModel3D)baseStationAreaModel.Children[i]).Material = material;
            }
            //add ambient light in basestation to let diffuse material work
            baseStationAreaModel.Children.Add(new AmbientLight(Colors.LightBlue));

            IsLoaded = true;
        }

        /// <summary>
        /// Returns a modifiable clone of the cached template, so a caller can transform its copy
        /// without changing the shared model or any other copy.
        /// </summary>
        public static Model3DGroup GetRoverModel()
        {
            return roverModel.CloneCurrentValue();
        }

        public static Model3DGroup GetTrackerModel()
        {
            return trackerModel.CloneCurrentValue();
        }

        public static Model3DGroup GetBaseStationModel()
        {
            return baseStationModel.CloneCurrentValue();
        }
        public static Model3DGroup ArrowModel()
        {
            return arrowModel.CloneCurrentValue();
        }
        public static Model3DGroup GetBaseStationAreaModel()
        {
            return baseStationAreaModel.CloneCurrentValue();
        }
    }
}
