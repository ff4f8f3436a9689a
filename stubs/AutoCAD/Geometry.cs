// Part of the stand-in for the AutoCAD .NET API (not the real one): the Autodesk.AutoCAD.Geometry value types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Tolerance
    {
        public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
        public double EqualVector { get; }
        public double EqualPoint { get; }
        public static Tolerance Global { get; set; } = new Tolerance(1e-12, 1e-10);
        public override string ToString() => "(" + Fmt(EqualVector) + "," + Fmt(EqualPoint) + ")";
        internal static string Fmt(double d) => d.ToString(CultureInfo.InvariantCulture);
    }

    public struct Point2d : IEquatable<Point2d>
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static Point2d Origin => new Point2d(0, 0);
        public double GetDistanceTo(Point2d p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y));
        public bool IsEqualTo(Point2d p) => IsEqualTo(p, Tolerance.Global);
        public bool IsEqualTo(Point2d p, Tolerance tol) => GetDistanceTo(p) <= tol.EqualPoint;
        public bool Equals(Point2d p) => X == p.X && Y == p.Y;
        public override bool Equals(object o) => o is Point2d p && Equals(p);
        public override int GetHashCode() => X.GetHashCode() * 397 ^ Y.GetHashCode();
        public static bool operator ==(Point2d a, Point2d b) => a.Equals(b);
        public static bool operator !=(Point2d a, Point2d b) => !a.Equals(b);
        public override string ToString() => "(" + Tolerance.Fmt(X) + "," + Tolerance.Fmt(Y) + ")";
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsZeroLength() => IsZeroLength(Tolerance.Global);
        public bool IsZeroLength(Tolerance tol) => Length <= tol.EqualVector;
        public Vector3d GetNormal()
        {
            double l = Length;
            if (l == 0) throw new InvalidOperationException("zero-length vector");
            return new Vector3d(X / l, Y / l, Z / l);
        }
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double GetAngleTo(Vector3d v) => Math.Atan2(CrossProduct(v).Length, DotProduct(v));
        public double GetAngleTo(Vector3d v, Vector3d reference)
        {
            double a = GetAngleTo(v);
            return CrossProduct(v).DotProduct(reference) < 0 ? 2 * Math.PI - a : a;
        }
        public Vector3d Negate() => new Vector3d(-X, -Y, -Z);
        public Vector3d Add(Vector3d v) => this + v;
        public Vector3d Subtract(Vector3d v) => this - v;
        public Vector3d MultiplyBy(double f) => this * f;
        public Vector3d DivideBy(double f) => this / f;
        public Vector3d TransformBy(Matrix3d m) => m.Apply(X, Y, Z, 0, out var x, out var y, out var z) ? new Vector3d(x, y, z) : this;
        public bool IsEqualTo(Vector3d v) => IsEqualTo(v, Tolerance.Global);
        public bool IsEqualTo(Vector3d v, Tolerance tol) => (this - v).Length <= tol.EqualVector;
        public bool IsParallelTo(Vector3d v) => IsParallelTo(v, Tolerance.Global);
        public bool IsParallelTo(Vector3d v, Tolerance tol) => GetNormal().CrossProduct(v.GetNormal()).Length <= tol.EqualVector;
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => a.Negate();
        public static Vector3d operator *(Vector3d a, double f) => new Vector3d(a.X * f, a.Y * f, a.Z * f);
        public static Vector3d operator *(double f, Vector3d a) => a * f;
        public static Vector3d operator /(Vector3d a, double f) => new Vector3d(a.X / f, a.Y / f, a.Z / f);
        public static Vector3d operator *(Matrix3d m, Vector3d v) => v.TransformBy(m);
        public bool Equals(Vector3d v) => X == v.X && Y == v.Y && Z == v.Z;
        public override bool Equals(object o) => o is Vector3d v && Equals(v);
        public override int GetHashCode() => (X.GetHashCode() * 397 ^ Y.GetHashCode()) * 397 ^ Z.GetHashCode();
        public static bool operator ==(Vector3d a, Vector3d b) => a.Equals(b);
        public static bool operator !=(Vector3d a, Vector3d b) => !a.Equals(b);
        public override string ToString() => "(" + Tolerance.Fmt(X) + "," + Tolerance.Fmt(Y) + "," + Tolerance.Fmt(Z) + ")";
    }

    public struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double DistanceTo(Point3d p) => (this - p).Length;
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public Point3d Add(Vector3d v) => this + v;
        public Point3d Subtract(Vector3d v) => this - v;
        public Point3d MultiplyBy(double f) => new Point3d(X * f, Y * f, Z * f);
        public Point3d DivideBy(double f) => new Point3d(X / f, Y / f, Z / f);
        public Point3d TransformBy(Matrix3d m) => m.Apply(X, Y, Z, 1, out var x, out var y, out var z) ? new Point3d(x, y, z) : this;
        public bool IsEqualTo(Point3d p) => IsEqualTo(p, Tolerance.Global);
        public bool IsEqualTo(Point3d p, Tolerance tol) => DistanceTo(p) <= tol.EqualPoint;
        public double[] ToArray() => new[] { X, Y, Z };
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(Matrix3d m, Point3d p) => p.TransformBy(m);
        public bool Equals(Point3d p) => X == p.X && Y == p.Y && Z == p.Z;
        public override bool Equals(object o) => o is Point3d p && Equals(p);
        public override int GetHashCode() => (X.GetHashCode() * 397 ^ Y.GetHashCode()) * 397 ^ Z.GetHashCode();
        public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
        public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);
        public override string ToString() => "(" + Tolerance.Fmt(X) + "," + Tolerance.Fmt(Y) + "," + Tolerance.Fmt(Z) + ")";
    }

    public struct Matrix3d
    {
        private readonly double[] _m; // row-major 4x4; null means identity

        private Matrix3d(double[] m) { _m = m; }

        public double this[int row, int column] => _m == null ? (row == column ? 1.0 : 0.0) : _m[row * 4 + column];
        public static Matrix3d Identity => new Matrix3d(null);

        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new double[]
        {
            1, 0, 0, v.X,
            0, 1, 0, v.Y,
            0, 0, 1, v.Z,
            0, 0, 0, 1
        });

        public static Matrix3d Scaling(double f, Point3d center) => new Matrix3d(new double[]
        {
            f, 0, 0, center.X * (1 - f),
            0, f, 0, center.Y * (1 - f),
            0, 0, f, center.Z * (1 - f),
            0, 0, 0, 1
        });

        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            double x = u.X, y = u.Y, z = u.Z;
            var r = new Matrix3d(new double[]
            {
                t * x * x + c,     t * x * y - s * z, t * x * z + s * y, 0,
                t * x * y + s * z, t * y * y + c,     t * y * z - s * x, 0,
                t * x * z - s * y, t * y * z + s * x, t * z * z + c,     0,
                0, 0, 0, 1
            });
            var cv = center.GetAsVector();
            return Displacement(cv) * r * Displacement(-cv);
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var m = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j];
                    m[i * 4 + j] = s;
                }
            return new Matrix3d(m);
        }



        // Applies the matrix to (x,y,z,w); returns false for the identity (caller keeps its value).
        internal bool Apply(double x, double y, double z, double w, out double rx, out double ry, out double rz)
        {
            rx = x; ry = y; rz = z;
            if (_m == null) return false;
            rx = _m[0] * x + _m[1] * y + _m[2] * z + _m[3] * w;
            ry = _m[4] * x + _m[5] * y + _m[6] * z + _m[7] * w;
            rz = _m[8] * x + _m[9] * y + _m[10] * z + _m[11] * w;
            if (w != 0)
            {
                double h = _m[12] * x + _m[13] * y + _m[14] * z + _m[15] * w;
                if (h != 1 && h != 0) { rx /= h; ry /= h; rz /= h; }
            }
            return true;
        }

        public static bool operator ==(Matrix3d a, Matrix3d b)
        {
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    if (a[i, j] != b[i, j]) return false;
            return true;
        }
        public static bool operator !=(Matrix3d a, Matrix3d b) => !(a == b);
        public override bool Equals(object o) => o is Matrix3d m && this == m;
        public override int GetHashCode()
        {
            int h = 17;
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++) h = h * 31 + this[i, j].GetHashCode();
            return h;
        }
    }


    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void AddPoint(Point3d p)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }


        public override string ToString() => "(" + MinPoint + "," + MaxPoint + ")";
    }

    public class Point3dCollection : IList<Point3d>
    {
        private readonly List<Point3d> _items = new List<Point3d>();

        public Point3dCollection() { }
        public Point3dCollection(Point3d[] points) { _items.AddRange(points); }

        public Point3d this[int index] { get => _items[index]; set => _items[index] = value; }
        public int Count => _items.Count;
        public bool IsReadOnly => false;
        public int Add(Point3d p) { _items.Add(p); return _items.Count - 1; }
        void ICollection<Point3d>.Add(Point3d p) => _items.Add(p);
        public void Insert(int index, Point3d p) => _items.Insert(index, p);
        public bool Remove(Point3d p) => _items.Remove(p);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public void Clear() => _items.Clear();
        public bool Contains(Point3d p) => _items.Contains(p);
        public int IndexOf(Point3d p) => _items.IndexOf(p);
        public void CopyTo(Point3d[] array, int index) => _items.CopyTo(array, index);
        public IEnumerator<Point3d> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class DoubleCollection : IEnumerable<double>
    {
        private readonly List<double> _items = new List<double>();

        public DoubleCollection() { }
        public DoubleCollection(double[] values) { _items.AddRange(values); }

        public double this[int index] { get => _items[index]; set => _items[index] = value; }
        public int Count => _items.Count;
        public int Add(double d) { _items.Add(d); return _items.Count - 1; }
        public void Clear() => _items.Clear();
        public double[] ToArray() => _items.ToArray();
        public IEnumerator<double> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
