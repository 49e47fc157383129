// Stand-in for HelixToolkit.Wpf (see HelixViewport3D.cs): the line, arrow and OBJ-loading pieces
// that Path Recorder uses, drawn as plain triangle meshes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    static class MeshBuilder
    {
        /// <summary>
        /// Adds a square prism of the given width from p1 to p2; with tipWidth 0 it ends in a point.
        /// </summary>
        public static void AddPrism(MeshGeometry3D mesh, Point3D p1, Point3D p2, double width, double tipWidth)
        {
            Vector3D d = p2 - p1;
            if (d.Length == 0)
            {
                return;
            }
            Vector3D u = Vector3D.CrossProduct(d, Math.Abs(d.Y) < d.Length * 0.99 ? new Vector3D(0, 1, 0) : new Vector3D(1, 0, 0));
            u.Normalize();
            Vector3D v = Vector3D.CrossProduct(d, u);
            v.Normalize();
            int start = mesh.Positions.Count;
            Vector3D[] corners = { u + v, u - v, -u - v, -u + v };
            foreach (Vector3D c in corners)
            {
                mesh.Positions.Add(p1 + c * (width / 2));
            }
            foreach (Vector3D c in corners)
            {
                mesh.Positions.Add(p2 + c * (tipWidth / 2));
            }
            for (int i = 0; i < 4; i++)
            {
                int a = start + i, b = start + (i + 1) % 4;
                foreach (int index in new[] { a, b, b + 4, a, b + 4, a + 4 })
                {
                    mesh.TriangleIndices.Add(index);
                }
            }
        }
    }

    /// <summary>
    /// Draws every two points as one segment, a thin prism Thickness wide.
    /// </summary>
    public class LinesVisual3D : ModelVisual3D
    {
        private readonly GeometryModel3D model = new GeometryModel3D();
        private Color mColor = Colors.White;
        private double mThickness = 1;

        public LinesVisual3D()
        {
            Points = new Point3DCollection();
            Points.Changed += (s, e) => Update();
            Content = model;
            Update();
        }

        public Point3DCollection Points { get; }

        public Color Color
        {
            get { return mColor; }
            set { mColor = value; Update(); }
        }

        public double Thickness
        {
            get { return mThickness; }
            set { mThickness = value; Update(); }
        }

        private void Update()
        {
            MeshGeometry3D mesh = new MeshGeometry3D();
            for (int i = 0; i + 1 < Points.Count; i += 2)
            {
                // Here Thickness is the world-space width of a prism. In HelixToolkit,
                // LinesVisual3D is drawn in screen space and Thickness is in pixels.
                MeshBuilder.AddPrism(mesh, Points[i], Points[i + 1], Thickness, Thickness);
            }
            model.Geometry = mesh;
            model.Material = new DiffuseMaterial(new SolidColorBrush(Color));
            model.BackMaterial = model.Material;
        }
    }

    /// <summary>
    /// An arrow from Point1 to Point2: a shaft and a pointed head, filled with Fill.
    /// </summary>
    public class ArrowVisual3D : ModelVisual3D
    {
        private Point3D mPoint1;
        private Point3D mPoint2 = new Point3D(0, 0, 10);
        private Brush mFill = Brushes.Blue;

        public ArrowVisual3D()
        {
            Model = new GeometryModel3D();
            Content = Model;
            Update();
        }

        public GeometryModel3D Model { get; }

        public Point3D Point1
        {
            get { return mPoint1; }
            set { mPoint1 = value; Update(); }
        }

        public Point3D Point2
        {
            get { return mPoint2; }
            set { mPoint2 = value; Update(); }
        }

        /// <summary>
        /// Point2 seen from Point1; setting it moves Point2.
        /// </summary>
        public Vector3D Direction
        {
            get { return Point2 - Point1; }
            set { Point2 = Point1 + value; }
        }

        public Brush Fill
        {
            get { return mFill; }
            set { mFill = value; Update(); }
        }

        private void Update()
        {
            MeshGeometry3D mesh = new MeshGeometry3D();
            double length = Direction.Length;
            Point3D headStart = Point1 + Direction * 0.8;
            // The shaft is a square prism whose width, and the head's width and length, are fixed
            // fractions of the arrow's length. HelixToolkit's ArrowVisual3D draws a round shaft
            // and a cone, sized by its Diameter and HeadLength properties.
            MeshBuilder.AddPrism(mesh, Point1, headStart, length * 0.06, length * 0.06);
            MeshBuilder.AddPrism(mesh, headStart, Point2, length * 0.16, 0);
            Model.Geometry = mesh;
            Model.Material = new DiffuseMaterial(Fill);
        }
    }

    /// <summary>
    /// Reads the vertices and faces of an OBJ file; each object or group becomes one
    /// GeometryModel3D child of the returned group.
    /// </summary>
    public class ModelImporter
    {
        /// <summary>
        /// Every file is read as OBJ, whatever its extension, and materials, normals and texture
        /// coordinates are skipped, so every part is light gray. HelixToolkit's ModelImporter picks
        /// a reader by extension, and its OBJ reader applies materials from .mtl files.
        /// </summary>
        public Model3DGroup Load(string path)
        {
            Model3DGroup group = new Model3DGroup();
            List<Point3D> vertices = new List<Point3D>();
            MeshGeometry3D mesh = null;
            foreach (string line in File.ReadLines(path))
            {
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }
                if (parts[0] == "v" && parts.Length >= 4)
                {
                    vertices.Add(new Point3D(Number(parts[1]), Number(parts[2]), Number(parts[3])));
                }
                else if (parts[0] == "o" || parts[0] == "g")
                {
                    mesh = null;
                }
                else if (parts[0] == "f" && parts.Length >= 4)
                {
                    if (mesh == null)
                    {
                        mesh = new MeshGeometry3D();
                        group.Children.Add(new GeometryModel3D(mesh, new DiffuseMaterial(Brushes.LightGray)));
                    }
                    int first = mesh.Positions.Count;
                    for (int i = 1; i < parts.Length; i++)
                    {
                        // "v", "v/vt" and "v/vt/vn": the vertex index is 1-based, or negative
                        // from the end of the list.
                        int index = int.Parse(parts[i].Split('/')[0], CultureInfo.InvariantCulture);
                        mesh.Positions.Add(vertices[index > 0 ? index - 1 : vertices.Count + index]);
                    }
                    for (int i = first + 1; i + 1 < mesh.Positions.Count; i++)
                    {
                        mesh.TriangleIndices.Add(first);
                        mesh.TriangleIndices.Add(i);
                        mesh.TriangleIndices.Add(i + 1);
                    }
                }
            }
            return group;
        }

        private static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
