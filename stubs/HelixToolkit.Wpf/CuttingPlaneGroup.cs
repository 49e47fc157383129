// Stand-in for HelixToolkit.Wpf (see HelixViewport3D.cs): a group that, while IsEnabled, leaves
// out of its children's meshes every triangle on the side each cutting plane's normal points to.
// The cut is made again each time IsEnabled is set.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class Plane3D
    {
        public Point3D Position { get; set; }
        public Vector3D Normal { get; set; }
    }

    public class CuttingPlaneGroup : ModelVisual3D
    {
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register(
            "IsEnabled", typeof(bool), typeof(CuttingPlaneGroup),
            new PropertyMetadata(false, (d, e) => ((CuttingPlaneGroup)d).Cut()));

        private readonly Dictionary<GeometryModel3D, Geometry3D> originals = new Dictionary<GeometryModel3D, Geometry3D>();

        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        public List<Plane3D> CuttingPlanes { get; } = new List<Plane3D>();

        private void Cut()
        {
            foreach (Visual3D child in Children)
            {
                if (child is ModelVisual3D visual && visual.Content != null)
                {
                    Cut(visual.Content, Matrix3D.Identity);
                }
            }
        }

        private void Cut(Model3D model, Matrix3D parent)
        {
            Matrix3D world = (model.Transform?.Value ?? Matrix3D.Identity) * parent;
            if (model is Model3DGroup group)
            {
                foreach (Model3D child in group.Children)
                {
                    Cut(child, world);
                }
            }
            else if (model is GeometryModel3D geometry)
            {
                if (!originals.TryGetValue(geometry, out Geometry3D original))
                {
                    original = geometry.Geometry;
                    originals[geometry] = original;
                }
                geometry.Geometry = IsEnabled && original is MeshGeometry3D mesh ? Keep(mesh, world) : original;
            }
        }

        private MeshGeometry3D Keep(MeshGeometry3D mesh, Matrix3D world)
        {
            MeshGeometry3D kept = new MeshGeometry3D { Positions = mesh.Positions, TextureCoordinates = mesh.TextureCoordinates };
            for (int i = 0; i + 2 < mesh.TriangleIndices.Count; i += 3)
            {
                Point3D a = world.Transform(mesh.Positions[mesh.TriangleIndices[i]]);
                Point3D b = world.Transform(mesh.Positions[mesh.TriangleIndices[i + 1]]);
                Point3D c = world.Transform(mesh.Positions[mesh.TriangleIndices[i + 2]]);
                Point3D centre = new Point3D((a.X + b.X + c.X) / 3, (a.Y + b.Y + c.Y) / 3, (a.Z + b.Z + c.Z) / 3);
                bool cut = false;
                foreach (Plane3D plane in CuttingPlanes)
                {
                    // A triangle is kept or dropped whole, according to where its centre falls.
                    // HelixToolkit's CuttingPlaneGroup instead splits triangles that a plane
                    // crosses, so its cut edge follows the plane.
                    cut |= Vector3D.DotProduct(centre - plane.Position, plane.Normal) > 0;
                }
                if (!cut)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        kept.TriangleIndices.Add(mesh.TriangleIndices[i + k]);
                    }
                }
            }
            return kept;
        }
    }
}
