// Stand-in for Rhino's RhinoCommon (Rhino.Geometry), which cannot run here: points, vectors, planes and the
// planar-faced breps, line curves and meshes that the plug-in reads, with real math.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Point2d : IEquatable<Point2d>
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public static Point2d Origin => new Point2d(0, 0);
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static bool operator ==(Point2d a, Point2d b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Point2d a, Point2d b) => !(a == b);
        public bool Equals(Point2d other) => this == other;
        public override bool Equals(object obj) => obj is Point2d p && this == p;
        public override int GetHashCode() => HashCode.Combine(X, Y);
    }

    public struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Length => Math.Sqrt(X * X + Y * Y);
    }

    public struct Point3f
    {
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator +(Point3d a, Vector3d v) => new Point3d(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator /(Point3d a, double d) => new Point3d(a.X / d, a.Y / d, a.Z / d);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public bool Unitize()
        {
            double len = Length;
            if (len < 1e-12 || double.IsNaN(len)) return false;
            X /= len; Y /= len; Z /= len;
            return true;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.X * d, a.Y * d, a.Z * d);
        public static Vector3d operator *(double d, Vector3d a) => a * d;
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
    }

    public struct Interval
    {
        /// <summary>
        /// The endpoints are sorted, so a decreasing interval loses its direction, and Length is
        /// never negative. In RhinoCommon, T0 and T1 keep the order they are given, and Length and
        /// ParameterAt follow that order, so a decreasing interval has a negative Length.
        /// </summary>
        public Interval(double t0, double t1) { Min = Math.Min(t0, t1); Max = Math.Max(t0, t1); }
        public double Min { get; }
        public double Max { get; }
        public double Length => Max - Min;
        public double ParameterAt(double normalizedParameter) => Min + normalizedParameter * (Max - Min);
    }

    public struct Plane
    {
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            var x = xDirection;
            x.Unitize();
            var y = yDirection - (yDirection * x) * x;
            y.Unitize();
            Origin = origin;
            XAxis = x;
            YAxis = y;
            ZAxis = Vector3d.CrossProduct(x, y);
        }

        public Point3d Origin { get; }
        public Vector3d XAxis { get; }
        public Vector3d YAxis { get; }
        public Vector3d ZAxis { get; }
    }

    /// <summary>A uniform scale about a center; Identity is the scale by 1.</summary>
    public struct Transform
    {
        /// <summary>
        /// Only a center and a factor are stored, so this stub can express nothing but a uniform
        /// scale. RhinoCommon's Transform is a general 4x4 matrix that can also hold moves,
        /// rotations, shears and projections.
        /// </summary>
        private readonly Point3d _center;
        private readonly double _factor;

        private Transform(Point3d center, double factor) { _center = center; _factor = factor; }

        public static Transform Identity => new Transform(Point3d.Origin, 1.0);
        public static Transform Scale(Point3d anchor, double scaleFactor) => new Transform(anchor, scaleFactor);

        internal Point3d Apply(Point3d p) => _center + (p - _center) * _factor;
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public Point3d Min { get; }
        public Point3d Max { get; }
    }

    public enum ComponentIndexType { InvalidType = 0, BrepFace = 3 }

    public struct ComponentIndex
    {
        public ComponentIndex(ComponentIndexType type, int index) { ComponentIndexType = type; Index = index; }
        public ComponentIndexType ComponentIndexType { get; }
        public int Index { get; }
    }

    public enum MeshType { Render = 1, Any = 4 }

    public abstract class GeometryBase
    {
        public abstract bool Transform(Transform xform);
    }

    public abstract class Curve : GeometryBase
    {
        public abstract Interval Domain { get; }
        public abstract Point3d PointAt(double t);
        public abstract double GetLength();
        public abstract bool IsLinear();
        public Point3d PointAtStart => PointAt(Domain.Min);
        public Point3d PointAtEnd => PointAt(Domain.Max);
    }

    public class LineCurve : Curve
    {
        private Point3d _from;
        private Point3d _to;

        public LineCurve(Point3d from, Point3d to) { _from = from; _to = to; }

        public override Interval Domain => new Interval(0.0, (_to - _from).Length);
        public override Point3d PointAt(double t)
        {
            double len = (_to - _from).Length;
            return len < 1e-12 ? _from : _from + (_to - _from) * (t / len);
        }
        public override double GetLength() => (_to - _from).Length;
        public override bool IsLinear() => true;
        public override bool Transform(Transform xform)
        {
            _from = xform.Apply(_from);
            _to = xform.Apply(_to);
            return true;
        }
    }

    public class BrepEdge : LineCurve
    {
        internal BrepEdge(Point3d from, Point3d to) : base(from, to) { }
    }

    public class BrepTrim
    {
        internal BrepTrim(BrepEdge edge) { Edge = edge; }
        public BrepEdge Edge { get; }
    }

    public class BrepLoop
    {
        internal BrepLoop(IEnumerable<BrepTrim> trims) { Trims = trims.ToList(); }
        public IReadOnlyList<BrepTrim> Trims { get; }
    }

    public abstract class Surface : GeometryBase
    {
        public abstract Interval Domain(int direction);
        public abstract Point3d PointAt(double u, double v);
        public abstract bool TryGetPlane(out Plane plane);
        public abstract bool ClosestPoint(Point3d testPoint, out double u, out double v);
        public abstract Vector3d NormalAt(double u, double v);
    }

    /// <summary>A planar quadrilateral face; its corners run counter-clockwise seen from the side its normal points to.</summary>
    public class BrepFace : Surface
    {
        private Point3d[] _corners;
        private Plane _plane;

        internal BrepFace(Point3d[] corners, int materialChannelIndex = 0)
        {
            MaterialChannelIndex = materialChannelIndex;
            SetCorners(corners);
        }

        private void SetCorners(Point3d[] corners)
        {
            _corners = corners;
            _plane = new Plane(corners[0], corners[1] - corners[0], corners[3] - corners[0]);
            Loops = new[] { new BrepLoop(corners.Select((c, i) => new BrepTrim(new BrepEdge(c, corners[(i + 1) % corners.Length])))) };
        }

        internal Point3d[] Corners => _corners;
        public IReadOnlyList<BrepLoop> Loops { get; private set; }
        /// <summary>
        /// This is always false here. In RhinoCommon it is true when the face's normal is flipped
        /// relative to its underlying surface.
        /// </summary>
        public bool OrientationIsReversed => false;
        public int MaterialChannelIndex { get; set; }

        /// <summary>Faces made here have no render mesh (Rhino meshes them only for shaded display).</summary>
        public Mesh GetMesh(MeshType meshType) => null;

        public override Interval Domain(int direction) =>
            new Interval(0.0, ((direction == 0 ? _corners[1] : _corners[3]) - _corners[0]).Length);
        public override Point3d PointAt(double u, double v) => _plane.Origin + _plane.XAxis * u + _plane.YAxis * v;
        public override bool TryGetPlane(out Plane plane) { plane = _plane; return true; }
        public override Vector3d NormalAt(double u, double v) => _plane.ZAxis;

        public override bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            var d = testPoint - _plane.Origin;
            u = Math.Clamp(d * _plane.XAxis, Domain(0).Min, Domain(0).Max);
            v = Math.Clamp(d * _plane.YAxis, Domain(1).Min, Domain(1).Max);
            return true;
        }

        public override bool Transform(Transform xform)
        {
            SetCorners(_corners.Select(xform.Apply).ToArray());
            return true;
        }
    }

    public class BrepFaceList
    {
        private readonly List<BrepFace> _faces;

        internal BrepFaceList(List<BrepFace> faces) { _faces = faces; }

        public int Count => _faces.Count;
        public BrepFace this[int index] => _faces[index];

        public Brep ExtractFace(int faceIndex)
        {
            if (faceIndex < 0 || faceIndex >= _faces.Count) return null;
            var face = _faces[faceIndex];
            _faces.RemoveAt(faceIndex);
            return new Brep(new[] { face });
        }
    }

    public class Brep : GeometryBase
    {
        private readonly List<BrepFace> _faces;

        internal Brep(IEnumerable<BrepFace> faces)
        {
            _faces = faces.ToList();
            Faces = new BrepFaceList(_faces);
        }

        public BrepFaceList Faces { get; }

        /// <summary>Host side: a closed box of six faces whose normals point out of the box.</summary>
        public static Brep CreateFromBox(BoundingBox box)
        {
            var c = BoxCorners(box);
            return new Brep(BoxQuads.Select(q => new BrepFace(q.Select(i => c[i]).ToArray())));
        }

        internal static Point3d[] BoxCorners(BoundingBox box)
        {
            Point3d a = box.Min, b = box.Max;
            return new[]
            {
                new Point3d(a.X, a.Y, a.Z), new Point3d(b.X, a.Y, a.Z), new Point3d(b.X, b.Y, a.Z), new Point3d(a.X, b.Y, a.Z),
                new Point3d(a.X, a.Y, b.Z), new Point3d(b.X, a.Y, b.Z), new Point3d(b.X, b.Y, b.Z), new Point3d(a.X, b.Y, b.Z)
            };
        }

        // Bottom, front, right, back, left, top; counter-clockwise seen from outside.
        internal static readonly int[][] BoxQuads =
        {
            new[] { 0, 3, 2, 1 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 },
            new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 }, new[] { 4, 5, 6, 7 }
        };

        public Brep DuplicateBrep() => new Brep(_faces.Select(f => new BrepFace(f.Corners.ToArray(), f.MaterialChannelIndex)));

        public override bool Transform(Transform xform)
        {
            foreach (var face in _faces) face.Transform(xform);
            return true;
        }
    }

    public abstract class Extrusion : Surface
    {
        public abstract Brep ToBrep();
    }

    public class MeshVertexList
    {
        internal readonly List<Point3f> Points = new List<Point3f>();
        public int Count => Points.Count;
        public Point3f this[int index] => Points[index];
    }

    public class MeshTextureCoordinateList
    {
        private readonly List<(float U, float V)> _coordinates = new List<(float, float)>();
        public int Count => _coordinates.Count;
        public (float U, float V) this[int index] => _coordinates[index];
        public void Clear() => _coordinates.Clear();
        public int Add(float s, float t) { _coordinates.Add((s, t)); return _coordinates.Count - 1; }
    }

    public class Mesh : GeometryBase
    {
        public MeshVertexList Vertices { get; } = new MeshVertexList();
        public MeshTextureCoordinateList TextureCoordinates { get; } = new MeshTextureCoordinateList();

        /// <summary>Host side: the eight corners of a box.</summary>
        public static Mesh CreateFromBox(BoundingBox box)
        {
            var mesh = new Mesh();
            foreach (var c in Brep.BoxCorners(box)) mesh.Vertices.Points.Add(new Point3f((float)c.X, (float)c.Y, (float)c.Z));
            return mesh;
        }

        public Mesh DuplicateMesh()
        {
            var copy = new Mesh();
            copy.Vertices.Points.AddRange(Vertices.Points);
            for (int i = 0; i < TextureCoordinates.Count; i++) copy.TextureCoordinates.Add(TextureCoordinates[i].U, TextureCoordinates[i].V);
            return copy;
        }

        /// <summary>
        /// The lazy argument is ignored, so the coordinates are recomputed on every call. In
        /// RhinoCommon, lazy lets the call skip the work when the mapping has not changed.
        /// </summary>
        public bool SetTextureCoordinates(Rhino.Render.TextureMapping tm, Transform xf, bool lazy)
        {
            TextureCoordinates.Clear();
            foreach (var p in Vertices.Points)
            {
                var w = xf.Apply(new Point3d(p.X, p.Y, p.Z)) - tm.Plane.Origin;
                TextureCoordinates.Add((float)((w * tm.Plane.XAxis - tm.DX.Min) / tm.DX.Length), (float)((w * tm.Plane.YAxis - tm.DY.Min) / tm.DY.Length));
            }
            return true;
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Vertices.Points.Count; i++)
            {
                var p = xform.Apply(new Point3d(Vertices.Points[i].X, Vertices.Points[i].Y, Vertices.Points[i].Z));
                Vertices.Points[i] = new Point3f((float)p.X, (float)p.Y, (float)p.Z);
            }
            return true;
        }
    }
}

namespace Rhino.Render
{
    using Rhino.Geometry;

    public class TextureMapping
    {
        private TextureMapping(Plane plane, Interval dx, Interval dy) { Plane = plane; DX = dx; DY = dy; }

        public Plane Plane { get; }
        public Interval DX { get; }
        public Interval DY { get; }

        /// <summary>
        /// The dz and capped arguments are dropped, so the mapping holds only the plane and the two
        /// ranges. RhinoCommon's plane mapping also keeps the z range and the capping flag.
        /// </summary>
        public static TextureMapping CreatePlaneMapping(Plane plane, Interval dx, Interval dy, Interval dz, bool capped) =>
            new TextureMapping(plane, dx, dy);
    }

    public class RenderSettings
    {
        public System.Drawing.Size ImageSize { get; set; } = new System.Drawing.Size(640, 480);
    }
}
