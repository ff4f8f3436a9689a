// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices, the entities): not the real library.
// Curves are held as plane segments (lines and bulge arcs) so that lengths, areas, offsets, splits and
// intersections are really computed.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Intersect { OnBothOperands = 0, ExtendThis = 1, ExtendArgument = 2, ExtendBoth = 3 }
    public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }
    [Flags] public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2, Derived = 4, Textbox = 8, Outermost = 16 }
    public enum LineWeight { ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1, LineWeight000 = 0, LineWeight025 = 25, LineWeight030 = 30, LineWeight050 = 50, LineWeight070 = 70 }

    public struct Transparency
    {
        public Transparency(byte alpha) { Alpha = alpha; }
        public byte Alpha { get; }
    }

    /// <summary>One plane segment: a line (Bulge 0) or an arc from A to B (Bulge = tan(sweep/4), positive counter-clockwise).</summary>
    internal struct Seg
    {
        public Seg(Point3d a, Point3d b, double bulge) { A = a; B = b; Bulge = bulge; }
        public Point3d A, B;
        public double Bulge;
        public bool IsArc => Math.Abs(Bulge) > 1e-12;
        public double Sweep => 4 * Math.Atan(Bulge);
        public double Chord => Dist(A, B);
        public double Radius => Chord / (2 * Math.Abs(Math.Sin(Sweep / 2)));
        public Point3d Center
        {
            get
            {
                double c = Chord, off = c * (1 - Bulge * Bulge) / (4 * Bulge);
                double nx = -(B.Y - A.Y) / c, ny = (B.X - A.X) / c;
                return new Point3d((A.X + B.X) / 2 + nx * off, (A.Y + B.Y) / 2 + ny * off, A.Z);
            }
        }
        public double StartAngle { get { var c = Center; return Math.Atan2(A.Y - c.Y, A.X - c.X); } }
        public double Length => IsArc ? Radius * Math.Abs(Sweep) : Chord;
        public Point3d At(double t)
        {
            if (!IsArc) return new Point3d(A.X + (B.X - A.X) * t, A.Y + (B.Y - A.Y) * t, A.Z + (B.Z - A.Z) * t);
            var c = Center; double r = Radius, a = StartAngle + Sweep * t;
            return new Point3d(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a), A.Z);
        }
        public Vector3d Tangent(double t)
        {
            if (!IsArc) return B - A;
            double a = StartAngle + Sweep * t, s = Math.Sign(Sweep) * Radius * Math.Abs(Sweep);
            return new Vector3d(-Math.Sin(a) * s, Math.Cos(a) * s, 0);
        }
        /// <summary>Signed area this segment adds to a closed path (shoelace term plus the arc's cap).</summary>
        public double AreaTerm
        {
            get
            {
                double s = (A.X * B.Y - B.X * A.Y) / 2;
                if (IsArc) { double r = Radius, th = Sweep; s += r * r / 2 * (th - Math.Sin(th)); }
                return s;
            }
        }
        /// <summary>Fraction along the segment of the point on it closest to p.</summary>
        public double Project(Point3d p)
        {
            if (!IsArc)
            {
                double dx = B.X - A.X, dy = B.Y - A.Y, l2 = dx * dx + dy * dy;
                return l2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - A.X) * dx + (p.Y - A.Y) * dy) / l2));
            }
            var t = ArcFraction(p);
            if (t >= 0 && t <= 1) return t;
            return Dist(At(0), p) <= Dist(At(1), p) ? 0 : 1;
        }
        /// <summary>Fraction of the sweep at the angle of p (may fall outside 0..1).</summary>
        public double ArcFraction(Point3d p)
        {
            var c = Center;
            double a = Math.Atan2(p.Y - c.Y, p.X - c.X) - StartAngle, th = Sweep;
            if (th > 0) { while (a < -1e-9) a += 2 * Math.PI; while (a > 2 * Math.PI - 1e-9) a -= 2 * Math.PI; }
            else { while (a > 1e-9) a -= 2 * Math.PI; while (a < -2 * Math.PI + 1e-9) a += 2 * Math.PI; }
            var t = a / th;
            if (t > 1 && Math.Abs(a - 2 * Math.PI * Math.Sign(th)) < 1e-9) t = 0;
            return t;
        }
        public Seg Part(double t0, double t1)
        {
            if (!IsArc) return new Seg(At(t0), At(t1), 0);
            return new Seg(At(t0), At(t1), Math.Tan(Sweep * (t1 - t0) / 4));
        }
        public Seg Reversed => new Seg(B, A, -Bulge);
        public Seg Transformed(Matrix3d m)
        {
            if (!IsArc) return new Seg(A.TransformBy(m), B.TransformBy(m), 0);
            return FromThreePoints(A.TransformBy(m), At(0.5).TransformBy(m), B.TransformBy(m));
        }
        public static Seg FromThreePoints(Point3d a, Point3d mid, Point3d b)
        {
            // sweep from the angle at mid: the inscribed angle theorem gives bulge = tan(sweep/4)
            double ax = a.X - mid.X, ay = a.Y - mid.Y, bx = b.X - mid.X, by = b.Y - mid.Y;
            double cross = ax * by - ay * bx, dot = ax * bx + ay * by;
            double inscribed = Math.Atan2(Math.Abs(cross), dot);
            double sweep = 2 * (Math.PI - inscribed) * (cross < 0 ? 1 : -1);
            return new Seg(a, b, Math.Tan(sweep / 4));
        }
        public static double Dist(Point3d a, Point3d b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));

        /// <summary>Intersections of two segments; extend treats a line as infinite and an arc as its whole circle.</summary>
        public static IEnumerable<Point3d> Intersections(Seg s1, Seg s2, bool extend1, bool extend2)
        {
            var candidates = new List<Point3d>();
            if (!s1.IsArc && !s2.IsArc)
            {
                double d1x = s1.B.X - s1.A.X, d1y = s1.B.Y - s1.A.Y, d2x = s2.B.X - s2.A.X, d2y = s2.B.Y - s2.A.Y;
                double den = d1x * d2y - d1y * d2x;
                if (Math.Abs(den) < 1e-12 * (s1.Chord * s2.Chord + 1e-30))
                {
                    // collinear overlap: report shared end points
                    foreach (var p in new[] { s1.A, s1.B, s2.A, s2.B })
                        if (s1.DistanceTo(p) < 1e-8 && s2.DistanceTo(p) < 1e-8) candidates.Add(p);
                }
                else
                {
                    double t = ((s2.A.X - s1.A.X) * d2y - (s2.A.Y - s1.A.Y) * d2x) / den;
                    candidates.Add(s1.At(t));
                }
            }
            else if (s1.IsArc && s2.IsArc) candidates.AddRange(CircleCircle(s1.Center, s1.Radius, s2.Center, s2.Radius, s1.A.Z));
            else
            {
                var line = s1.IsArc ? s2 : s1; var arc = s1.IsArc ? s1 : s2;
                candidates.AddRange(LineCircle(line.A, line.B, arc.Center, arc.Radius));
            }
            foreach (var p in candidates)
                if ((extend1 || s1.Contains(p)) && (extend2 || s2.Contains(p))) yield return p;
        }

        public bool Contains(Point3d p)
        {
            const double eps = 1e-7;
            if (!IsArc) { var t = ((p.X - A.X) * (B.X - A.X) + (p.Y - A.Y) * (B.Y - A.Y)) / (Chord * Chord + 1e-300); return t >= -eps && t <= 1 + eps; }
            var f = ArcFraction(p);
            return (f >= -eps && f <= 1 + eps) || Dist(p, A) < 1e-7 || Dist(p, B) < 1e-7;
        }

        public double DistanceTo(Point3d p) => Dist(At(Project(p)), p);

        private static IEnumerable<Point3d> LineCircle(Point3d a, Point3d b, Point3d c, double r)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, fx = a.X - c.X, fy = a.Y - c.Y;
            double qa = dx * dx + dy * dy, qb = 2 * (fx * dx + fy * dy), qc = fx * fx + fy * fy - r * r;
            double disc = qb * qb - 4 * qa * qc;
            if (qa == 0 || disc < -1e-9 * qa * r * r) yield break;
            disc = Math.Sqrt(Math.Max(0, disc));
            double t1 = (-qb - disc) / (2 * qa), t2 = (-qb + disc) / (2 * qa);
            yield return new Point3d(a.X + dx * t1, a.Y + dy * t1, a.Z);
            if (disc > 1e-12) yield return new Point3d(a.X + dx * t2, a.Y + dy * t2, a.Z);
        }

        private static IEnumerable<Point3d> CircleCircle(Point3d c1, double r1, Point3d c2, double r2, double z)
        {
            double dx = c2.X - c1.X, dy = c2.Y - c1.Y, d = Math.Sqrt(dx * dx + dy * dy);
            if (d < 1e-12 || d > r1 + r2 + 1e-9 || d < Math.Abs(r1 - r2) - 1e-9) yield break;
            double a = (r1 * r1 - r2 * r2 + d * d) / (2 * d), h = Math.Sqrt(Math.Max(0, r1 * r1 - a * a));
            double mx = c1.X + a * dx / d, my = c1.Y + a * dy / d;
            yield return new Point3d(mx + h * dy / d, my - h * dx / d, z);
            if (h > 1e-12) yield return new Point3d(mx - h * dy / d, my + h * dx / d, z);
        }

        /// <summary>The segment moved sideways by d (positive to the right of its direction); null when an arc collapses.</summary>
        public Seg? Offset(double d)
        {
            if (!IsArc)
            {
                double c = Chord, nx = (B.Y - A.Y) / c, ny = -(B.X - A.X) / c;
                var v = new Vector3d(nx * d, ny * d, 0);
                return new Seg(A + v, B + v, 0);
            }
            var ctr = Center; double r = Radius, nr = r + (Sweep > 0 ? d : -d);
            if (nr <= 1e-9) return null;
            Point3d Scale(Point3d p) => new Point3d(ctr.X + (p.X - ctr.X) * nr / r, ctr.Y + (p.Y - ctr.Y) * nr / r, p.Z);
            return new Seg(Scale(A), Scale(B), Bulge);
        }
    }

    public abstract class Entity : DBObject
    {
        private string _layer = "0";
        private Color _color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        private Transparency _transparency;
        private bool _visible = true;
        private LineWeight _lineWeight = LineWeight.ByLayer;
        internal bool Highlighted;

        public string Layer { get => _layer; set => _layer = value; }
        public ObjectId LayerId
        {
            get { var lt = LayerTable(); return lt != null && lt.Has(_layer) ? lt[_layer] : ObjectId.Null; }
            set { if (value.Resident is LayerTableRecord r) _layer = r.Name; }
        }
        private LayerTable LayerTable() => (Database ?? Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database)?.LayerTableId.Resident as LayerTable;
        public Color Color { get => _color; set => _color = value; }
        public int ColorIndex { get => _color.ColorIndex; set => _color = Color.FromColorIndex(value == 256 ? ColorMethod.ByLayer : value == 0 ? ColorMethod.ByBlock : ColorMethod.ByAci, (short)value); }
        public Transparency Transparency { get => _transparency; set => _transparency = value; }
        public bool Visible { get => _visible; set => _visible = value; }
        public LineWeight LineWeight { get => _lineWeight; set => _lineWeight = value; }

        /// <summary>
        /// This stub leaves the entity as it was: layer "0" with color ByLayer, or whatever was set
        /// earlier. AutoCAD instead copies the drawing's current settings onto the entity, such as
        /// its current layer, color, linetype and lineweight.
        /// </summary>
        public void SetDatabaseDefaults() { }
        public void SetDatabaseDefaults(Database db) { }
        public void SetPropertiesFrom(Entity other)
        {
            _layer = other._layer; _color = other._color; _transparency = other._transparency; _lineWeight = other._lineWeight;
        }
        /// <summary>
        /// This stub only sets a flag that nothing draws, unlike AutoCAD, which shows the entity
        /// highlighted on screen.
        /// </summary>
        public void Highlight() { AssertOpen(); Highlighted = true; }
        public void Unhighlight() { AssertOpen(); Highlighted = false; }
        /// <summary>A drawing's object is open only while a transaction that opened it runs; once that ends it is closed.</summary>
        private void AssertOpen()
        {
            if (Database != null && !Database.TransactionManager.Stack.Any(t => t.Snapshots.ContainsKey(this) || t.Added.Contains(this)))
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NotOpenForRead);
        }

        public virtual Extents3d GeometricExtents
        {
            get
            {
                var pts = ExtentPoints().ToList();
                if (pts.Count == 0) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "对象没有范围");
                var e = new Extents3d(pts[0], pts[0]);
                foreach (var p in pts) e.AddPoint(p);
                return e;
            }
        }
        internal abstract IEnumerable<Point3d> ExtentPoints();

        public abstract void TransformBy(Matrix3d transform);

        public virtual void Explode(DBObjectCollection entitySet) => throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NotApplicable, "该对象不能分解");

        internal Entity CopyPropsTo(Entity e) { e.SetPropertiesFrom(this); return e; }

        internal static IEnumerable<Point3d> SegExtentPoints(IEnumerable<Seg> segs)
        {
            foreach (var s in segs)
            {
                yield return s.A; yield return s.B;
                if (s.IsArc) for (int i = 1; i < 16; i++) yield return s.At(i / 16.0);
            }
        }
    }

    public abstract class Curve : Entity
    {
        /// <summary>The curve as plane segments, in parameter order.</summary>
        internal abstract List<Seg> Segments();
        /// <summary>Segment index and fraction for a parameter, and back.</summary>
        internal abstract void ParamToSeg(double param, out int index, out double t);
        internal abstract double SegToParam(int index, double t);

        public virtual Point3d StartPoint { get => GetPointAtParameter(StartParam); set => throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NotApplicable); }
        public virtual Point3d EndPoint { get => GetPointAtParameter(EndParam); set => throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NotApplicable); }
        public virtual double StartParam => 0;
        public abstract double EndParam { get; }
        public virtual bool Closed { get => false; set { } }
        public virtual Vector3d Normal { get; set; } = Vector3d.ZAxis;
        /// <summary>
        /// This stub reports every curve as planar, even a spline or polyline whose points differ
        /// in Z. AutoCAD checks whether the curve actually lies in one plane.
        /// </summary>
        public bool IsPlanar => true;

        public virtual double Area
        {
            get
            {
                var segs = Segments();
                if (segs.Count == 0) return 0;
                double a = segs.Sum(s => s.AreaTerm);
                var first = segs[0].A; var last = segs[segs.Count - 1].B;
                a += (last.X * first.Y - first.X * last.Y) / 2;
                return Math.Abs(a);
            }
        }

        public double Length => GetDistanceAtParameter(EndParam);

        public Point3d GetPointAtParameter(double param)
        {
            CheckParam(param);
            ParamToSeg(param, out var i, out var t);
            var segs = Segments();
            return segs[Math.Max(0, Math.Min(segs.Count - 1, i))].At(t);
        }

        public double GetDistanceAtParameter(double param)
        {
            CheckParam(param);
            ParamToSeg(param, out var i, out var t);
            var segs = Segments();
            double d = 0;
            for (int k = 0; k < i && k < segs.Count; k++) d += segs[k].Length;
            if (i < segs.Count) d += segs[i].Length * t;
            return d;
        }

        public double GetParameterAtPoint(Point3d point)
        {
            Closest(point, out var i, out var t, out var p);
            if (p.DistanceTo(point) > 1e-6 * Math.Max(1, Length)) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "点不在曲线上");
            return SegToParam(i, t);
        }

        /// <summary>
        /// This stub ignores extend and searches only the curve's own segments. AutoCAD, when
        /// extend is true, also considers the curve's extension beyond its ends, so a point past
        /// the end of a line can project onto the line's extension.
        /// </summary>
        public Point3d GetClosestPointTo(Point3d point, bool extend) { Closest(point, out _, out _, out var p); return p; }
        /// <summary>
        /// This stub ignores the direction and falls back to the nearest point. AutoCAD projects
        /// the point along the given direction onto the curve.
        /// </summary>
        public Point3d GetClosestPointTo(Point3d point, Vector3d direction, bool extend) => GetClosestPointTo(point, extend);

        public Vector3d GetFirstDerivative(double param)
        {
            ParamToSeg(param, out var i, out var t);
            var segs = Segments();
            return segs[Math.Max(0, Math.Min(segs.Count - 1, i))].Tangent(t);
        }
        public Vector3d GetFirstDerivative(Point3d point) => GetFirstDerivative(GetParameterAtPoint(point));

        private void Closest(Point3d point, out int index, out double t, out Point3d p)
        {
            var segs = Segments();
            index = 0; t = 0; p = segs.Count > 0 ? segs[0].A : StartPoint;
            double best = double.MaxValue;
            for (int k = 0; k < segs.Count; k++)
            {
                var f = segs[k].Project(point); var q = segs[k].At(f); var d = Seg.Dist(q, point);
                if (d < best - 1e-12) { best = d; index = k; t = f; p = q; }
            }
        }

        private void CheckParam(double param)
        {
            if (param < StartParam - 1e-9 || param > EndParam + 1e-9)
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "参数超出曲线范围");
        }

        internal override IEnumerable<Point3d> ExtentPoints() => SegExtentPoints(Segments());

        /// <summary>
        /// Only curve-to-curve intersections are found here: text, points, block references and
        /// other non-curve entities give no points, and the graphic system markers are ignored.
        /// AutoCAD intersects any entity with geometry.
        /// </summary>
        public void IntersectWith(Entity entity, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            if (!(entity is Curve other)) return;
            bool ext1 = intersectType == Intersect.ExtendThis || intersectType == Intersect.ExtendBoth;
            bool ext2 = intersectType == Intersect.ExtendArgument || intersectType == Intersect.ExtendBoth;
            foreach (var s1 in Segments())
                foreach (var s2 in other.Segments())
                    foreach (var p in Seg.Intersections(s1, s2, ext1, ext2))
                        if (!points.Cast<Point3d>().Any(q => q.DistanceTo(p) < 1e-8)) points.Add(p);
        }

        /// <summary>Pieces of the curve cut at the given parameters (sorted, duplicates and ends dropped).</summary>
        public DBObjectCollection GetSplitCurves(DoubleCollection parameters)
        {
            var cuts = parameters.Cast<double>().Where(p => p > StartParam + 1e-9 && p < EndParam - 1e-9).OrderBy(p => p).ToList();
            var bounds = new List<double> { StartParam };
            foreach (var c in cuts) if (c - bounds[bounds.Count - 1] > 1e-9) bounds.Add(c);
            if (Closed && bounds.Count > 1)
            {
                // a closed curve cut at k places gives k pieces; the first runs over the seam
                var result = new DBObjectCollection();
                for (int k = 1; k < bounds.Count - 1; k++) result.Add(Piece(bounds[k], bounds[k + 1]));
                result.Add(Piece(bounds[bounds.Count - 1], EndParam, StartParam, bounds[1]));
                return result;
            }
            bounds.Add(EndParam);
            var pieces = new DBObjectCollection();
            for (int k = 0; k + 1 < bounds.Count; k++) pieces.Add(Piece(bounds[k], bounds[k + 1]));
            return pieces;
        }

        public DBObjectCollection GetSplitCurves(Point3dCollection points)
        {
            var ps = new DoubleCollection();
            foreach (Point3d p in points) ps.Add(GetParameterAtPoint(GetClosestPointTo(p, false)));
            return GetSplitCurves(ps);
        }

        /// <summary>The part of the curve between two parameters (and a second range appended for a seam), as a new curve.</summary>
        internal virtual Curve Piece(double p0, double p1, double q0 = double.NaN, double q1 = double.NaN)
        {
            var segs = SegsBetween(p0, p1);
            if (!double.IsNaN(q0)) segs.AddRange(SegsBetween(q0, q1));
            // For curves without their own override, such as ellipses and splines, each piece
            // comes back as a Polyline here. AutoCAD returns pieces of the same type as the source
            // curve: ellipse arcs for an ellipse, splines for a spline.
            return CopyPropsTo(Polyline.FromSegs(segs, false)) as Curve;
        }

        internal List<Seg> SegsBetween(double p0, double p1)
        {
            var segs = Segments();
            ParamToSeg(p0, out var i0, out var t0);
            ParamToSeg(p1, out var i1, out var t1);
            if (i1 > i0 && t1 < 1e-12) { i1--; t1 = 1; }
            var list = new List<Seg>();
            for (int k = i0; k <= i1 && k < segs.Count; k++)
            {
                double a = k == i0 ? t0 : 0, b = k == i1 ? t1 : 1;
                if (b - a > 1e-12) list.Add(segs[k].Part(a, b));
            }
            return list;
        }

        public virtual DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            var result = new DBObjectCollection();
            var segs = Segments();
            var moved = segs.Select(s => s.Offset(offsetDist)).Where(s => s.HasValue).Select(s => s.Value).ToList();
            if (moved.Count == 0) return result;
            // join neighbours at the intersection of their extended geometry nearest the old corner
            for (int k = 0; k < moved.Count; k++)
            {
                bool wrap = k == moved.Count - 1;
                if (wrap && !Closed) break;
                var s1 = moved[k]; var s2 = moved[wrap ? 0 : k + 1];
                if (s1.B.DistanceTo(s2.A) < 1e-9) continue;
                var corner = s1.B;
                var join = Seg.Intersections(s1, s2, true, true).OrderBy(p => p.DistanceTo(corner)).Cast<Point3d?>().FirstOrDefault();
                if (join.HasValue && join.Value.DistanceTo(corner) < 10 * Math.Abs(offsetDist) + 1e-9)
                {
                    moved[k] = Retarget(s1, s1.A, join.Value);
                    moved[wrap ? 0 : k + 1] = Retarget(moved[wrap ? 0 : k + 1], join.Value, s2.B);
                }
                else if (!wrap) moved.Insert(++k, new Seg(s1.B, s2.A, 0));
            }
            result.Add(CopyPropsTo(OffsetResult(moved, offsetDist)));
            return result;
        }

        private static Seg Retarget(Seg s, Point3d a, Point3d b)
        {
            if (!s.IsArc) return new Seg(a, b, 0);
            var c = s.Center;
            double sa = Math.Atan2(a.Y - c.Y, a.X - c.X), eb = Math.Atan2(b.Y - c.Y, b.X - c.X), sw = eb - sa;
            if (s.Sweep > 0) { while (sw <= 0) sw += 2 * Math.PI; } else { while (sw >= 0) sw -= 2 * Math.PI; }
            return new Seg(a, b, Math.Tan(sw / 4));
        }

        internal virtual Entity OffsetResult(List<Seg> segs, double d) => Polyline.FromSegs(segs, Closed);

        public virtual Curve ReverseCurve()
        {
            var segs = Segments();
            segs.Reverse();
            return Polyline.FromSegs(segs.Select(s => s.Reversed).ToList(), Closed);
        }

        internal static Curve FromSeg(Seg s)
        {
            if (!s.IsArc) return new Line(s.A, s.B);
            var c = s.Center; double r = s.Radius;
            double a0 = Math.Atan2(s.A.Y - c.Y, s.A.X - c.X), a1 = Math.Atan2(s.B.Y - c.Y, s.B.X - c.X);
            return s.Sweep > 0 ? new Arc(c, r, a0, a1) : new Arc(c, r, a1, a0);
        }
    }

    public class Line : Curve
    {
        private Point3d _start, _end;
        public Line() { }
        public Line(Point3d pointer1, Point3d pointer2) { _start = pointer1; _end = pointer2; }
        public override Point3d StartPoint { get => _start; set => _start = value; }
        public override Point3d EndPoint { get => _end; set => _end = value; }
        public new double Length => _start.DistanceTo(_end);
        public override double EndParam => Length;
        internal override List<Seg> Segments() => new List<Seg> { new Seg(_start, _end, 0) };
        internal override void ParamToSeg(double param, out int index, out double t) { index = 0; t = Length == 0 ? 0 : param / Length; }
        internal override double SegToParam(int index, double t) => t * Length;
        public override void TransformBy(Matrix3d m) { _start = _start.TransformBy(m); _end = _end.TransformBy(m); }
        internal override Curve Piece(double p0, double p1, double q0 = double.NaN, double q1 = double.NaN) =>
            (Curve)CopyPropsTo(new Line(GetPointAtParameter(p0), GetPointAtParameter(p1)));
        internal override Entity OffsetResult(List<Seg> segs, double d) => new Line(segs[0].A, segs[segs.Count - 1].B);
        public override Curve ReverseCurve() { var t = _start; _start = _end; _end = t; return this; }
    }

    public class Arc : Curve
    {
        private Point3d _center; private double _radius, _start, _end;
        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle) { _center = center; _radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle) : this(center, radius, startAngle, endAngle) { Normal = normal; }
        public Point3d Center { get => _center; set => _center = value; }
        public double Radius { get => _radius; set => _radius = value; }
        public double StartAngle { get => _start; set => _start = Norm(value); }
        public double EndAngle { get => _end; set => _end = Norm(value); }
        public double TotalAngle { get { var s = _end - _start; return s <= 0 ? s + 2 * Math.PI : s; } }
        public override double StartParam => _start;
        public override double EndParam => _start + TotalAngle;
        private static double Norm(double a) { a %= 2 * Math.PI; return a < 0 ? a + 2 * Math.PI : a; }
        /// <summary>Angles run counter-clockwise about the normal: with the normal along -Z the arc's X axis is -X, so it runs clockwise.</summary>
        private double Ox => Normal.Z < 0 ? -1 : 1;
        private Point3d P(double a) => new Point3d(_center.X + Ox * _radius * Math.Cos(a), _center.Y + _radius * Math.Sin(a), _center.Z);
        internal override List<Seg> Segments() => new List<Seg> { new Seg(P(_start), P(_start + TotalAngle), Ox * Math.Tan(TotalAngle / 4)) };
        internal override void ParamToSeg(double param, out int index, out double t) { index = 0; t = (param - _start) / TotalAngle; }
        internal override double SegToParam(int index, double t) => _start + t * TotalAngle;
        public override void TransformBy(Matrix3d m) => SetFrom(Segments()[0].Transformed(m));
        private void SetFrom(Seg s)
        {
            var c = s.Center; _center = c; _radius = s.Radius;
            double a0 = Math.Atan2(s.A.Y - c.Y, s.A.X - c.X), a1 = Math.Atan2(s.B.Y - c.Y, s.B.X - c.X);
            if (s.Sweep < 0 && Normal.Z < 0) { StartAngle = Math.PI - a0; EndAngle = Math.PI - a1; return; }
            Normal = Vector3d.ZAxis;
            if (s.Sweep > 0) { StartAngle = a0; EndAngle = a1; } else { StartAngle = a1; EndAngle = a0; }
        }
        internal override Curve Piece(double p0, double p1, double q0 = double.NaN, double q1 = double.NaN) =>
            (Curve)CopyPropsTo(new Arc(_center, Normal, _radius, p0, p1));
        internal override Entity OffsetResult(List<Seg> segs, double d) { var a = new Arc(); a.SetFrom(segs[0]); return a; }
        /// <summary>As in AutoCAD, the normal is flipped: start and end swap and the arc runs the other way.</summary>
        public override Curve ReverseCurve() { Normal = -Normal; var s = _start; StartAngle = Math.PI - _end; EndAngle = Math.PI - s; return this; }
    }

    public class Circle : Curve
    {
        private Point3d _center; private double _radius;
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { _center = center; Normal = normal; _radius = radius; }
        public Point3d Center { get => _center; set => _center = value; }
        public double Radius { get => _radius; set => _radius = value; }
        public override bool Closed { get => true; set { } }
        public override double EndParam => 2 * Math.PI;
        private Point3d P(double a) => new Point3d(_center.X + _radius * Math.Cos(a), _center.Y + _radius * Math.Sin(a), _center.Z);
        internal override List<Seg> Segments() => new List<Seg> { new Seg(P(0), P(Math.PI), 1), new Seg(P(Math.PI), P(0), 1) };
        internal override void ParamToSeg(double param, out int index, out double t) { index = param >= Math.PI ? 1 : 0; t = (param - index * Math.PI) / Math.PI; if (index == 1 && t > 1) t = 1; }
        internal override double SegToParam(int index, double t) => (index + t) * Math.PI;
        public override void TransformBy(Matrix3d m)
        {
            var p = P(0).TransformBy(m); _center = _center.TransformBy(m); _radius = p.DistanceTo(_center);
        }
        internal override Curve Piece(double p0, double p1, double q0 = double.NaN, double q1 = double.NaN) =>
            (Curve)CopyPropsTo(double.IsNaN(q0) ? new Arc(_center, _radius, p0, p1) : new Arc(_center, _radius, p0, q1));
        internal override Entity OffsetResult(List<Seg> segs, double d) => new Circle(_center, Normal, _radius + d);
        public override Curve ReverseCurve() => this;
    }

    public class Ellipse : Curve
    {
        /// <summary>
        /// In this stub the ellipse is replaced by 64 straight chords between equally spaced
        /// parameters. As a result, Length, Area, closest points, intersections and offsets are
        /// only approximations. AutoCAD evaluates the true ellipse.
        /// </summary>
        private const int N = 64;
        private Point3d _center; private Vector3d _major; private double _ratio = 1, _start, _end = 2 * Math.PI;
        public Ellipse() { }
        public Ellipse(Point3d center, Vector3d unitNormal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle)
        { _center = center; Normal = unitNormal; _major = majorAxis; _ratio = radiusRatio; _start = startAngle; _end = endAngle <= startAngle ? endAngle + 2 * Math.PI : endAngle; }
        public Point3d Center { get => _center; set => _center = value; }
        public Vector3d MinorAxis => Normal.CrossProduct(_major) * _ratio;
        public override double StartParam => _start;
        public override double EndParam => _end;
        public override bool Closed { get => Math.Abs(_end - _start - 2 * Math.PI) < 1e-9; set { } }
        private Point3d P(double a) => _center + _major * Math.Cos(a) + MinorAxis * Math.Sin(a);
        internal override List<Seg> Segments()
        {
            var list = new List<Seg>();
            for (int i = 0; i < N; i++) list.Add(new Seg(P(SegToParam(i, 0)), P(SegToParam(i, 1)), 0));
            return list;
        }
        internal override void ParamToSeg(double param, out int index, out double t)
        {
            var f = (param - _start) / (_end - _start) * N; index = Math.Min(N - 1, (int)Math.Floor(f)); t = f - index;
        }
        internal override double SegToParam(int index, double t) => _start + (index + t) * (_end - _start) / N;
        public override void TransformBy(Matrix3d m) { var c = _center.TransformBy(m); _major = (_center + _major).TransformBy(m) - c; _center = c; }
    }

    public class Spline : Curve
    {
        private List<Point3d> _fit = new List<Point3d>();
        public Spline() { }
        /// <summary>
        /// Order and fitTolerance are ignored. The curve is taken as straight lines between the fit
        /// points, with parameter k at fit point k. AutoCAD builds a smooth spline of the given
        /// order through, or within tolerance of, these points, with its own parameterization.
        /// </summary>
        public Spline(Point3dCollection fitPoints, int order, double fitTolerance) { foreach (Point3d p in fitPoints) _fit.Add(p); }
        public override bool Closed { get => _fit.Count > 2 && _fit[0].IsEqualTo(_fit[_fit.Count - 1]); set { } }
        public override double EndParam => Math.Max(0, _fit.Count - 1);
        internal override List<Seg> Segments() { var l = new List<Seg>(); for (int i = 0; i + 1 < _fit.Count; i++) l.Add(new Seg(_fit[i], _fit[i + 1], 0)); return l; }
        internal override void ParamToSeg(double param, out int index, out double t) { index = Math.Min(_fit.Count - 2, (int)Math.Floor(param)); if (index < 0) index = 0; t = param - index; }
        internal override double SegToParam(int index, double t) => index + t;
        public override void TransformBy(Matrix3d m) { _fit = _fit.Select(p => p.TransformBy(m)).ToList(); }
    }

    public class Polyline : Curve
    {
        private struct Vertex { public Point2d Pt; public double Bulge, StartWidth, EndWidth; }
        private List<Vertex> _v = new List<Vertex>();
        private bool _closed;
        public Polyline() { }
        public Polyline(int vertices) { }

        internal static Polyline FromSegs(List<Seg> segs, bool closed)
        {
            var pl = new Polyline();
            if (segs.Count == 0) return pl;
            pl.Elevation = segs[0].A.Z;
            foreach (var s in segs) pl.AddVertexAt(pl.NumberOfVertices, new Point2d(s.A.X, s.A.Y), s.Bulge, 0, 0);
            var last = segs[segs.Count - 1];
            if (closed && last.B.DistanceTo(segs[0].A) < 1e-9) pl._closed = true;
            else pl.AddVertexAt(pl.NumberOfVertices, new Point2d(last.B.X, last.B.Y), 0, 0, 0);
            return pl;
        }

        public int NumberOfVertices => _v.Count;
        public double Elevation { get; set; }
        public override bool Closed { get => _closed; set => _closed = value; }
        public override double EndParam => _v.Count == 0 ? 0 : _closed ? _v.Count : _v.Count - 1;

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) =>
            _v.Insert(index, new Vertex { Pt = pt, Bulge = bulge, StartWidth = startWidth, EndWidth = endWidth });
        public void RemoveVertexAt(int index) => _v.RemoveAt(index);
        public Point2d GetPoint2dAt(int index) => _v[index].Pt;
        public Point3d GetPoint3dAt(int index) => new Point3d(_v[index].Pt.X, _v[index].Pt.Y, Elevation);
        public void SetPointAt(int index, Point2d pt) { var v = _v[index]; v.Pt = pt; _v[index] = v; }
        public double GetBulgeAt(int index) => _v[index].Bulge;

        internal override List<Seg> Segments()
        {
            var list = new List<Seg>();
            int n = _closed ? _v.Count : _v.Count - 1;
            for (int i = 0; i < n; i++) list.Add(new Seg(GetPoint3dAt(i), GetPoint3dAt((i + 1) % _v.Count), _v[i].Bulge));
            return list;
        }
        internal override void ParamToSeg(double param, out int index, out double t)
        {
            int n = Math.Max(1, (int)EndParam);
            index = Math.Min(n - 1, (int)Math.Floor(param)); if (index < 0) index = 0; t = param - index;
        }
        internal override double SegToParam(int index, double t) => index + t;
        public override Point3d StartPoint { get => _v.Count > 0 ? GetPoint3dAt(0) : Point3d.Origin; set => SetPointAt(0, new Point2d(value.X, value.Y)); }
        public override Point3d EndPoint { get => _v.Count == 0 ? Point3d.Origin : _closed ? GetPoint3dAt(0) : GetPoint3dAt(_v.Count - 1); set => SetPointAt(_v.Count - 1, new Point2d(value.X, value.Y)); }

        public override void TransformBy(Matrix3d m)
        {
            var segs = Segments().Select(s => s.Transformed(m)).ToList();
            var pts = _v.Select(v => new Point3d(v.Pt.X, v.Pt.Y, Elevation).TransformBy(m)).ToList();
            for (int i = 0; i < _v.Count; i++)
            {
                var v = _v[i]; v.Pt = new Point2d(pts[i].X, pts[i].Y);
                if (i < segs.Count) v.Bulge = segs[i].Bulge;
                _v[i] = v;
            }
            if (pts.Count > 0) Elevation = pts[0].Z;
        }

        public override void Explode(DBObjectCollection entitySet)
        {
            foreach (var s in Segments()) entitySet.Add(CopyPropsTo(FromSeg(s)));
        }

        public override Curve ReverseCurve()
        {
            var segs = Segments(); segs.Reverse();
            var r = FromSegs(segs.Select(s => s.Reversed).ToList(), _closed);
            _v = r._v; Elevation = r.Elevation;
            return this;
        }
    }

    public class Region : Entity
    {
        private List<List<Seg>> _loops = new List<List<Seg>>();
        public Region() { }

        /// <summary>Joins curves that meet end to end into closed loops, one region a loop; open chains give none, a loop that crosses itself throws.</summary>
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments)
        {
            var result = new DBObjectCollection();
            var open = new List<List<Seg>>();
            foreach (DBObject o in curveSegments)
            {
                if (!(o is Curve c)) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "不是曲线");
                var segs = c.Segments().Where(s => s.Chord > 1e-12).ToList();
                if (segs.Count == 0) continue;
                if (c.Closed || segs[0].A.DistanceTo(segs[segs.Count - 1].B) < 1e-6) result.Add(FromLoop(segs, c));
                else open.Add(segs);
            }
            const double tol = 1e-6;
            while (open.Count > 0)
            {
                var chain = new List<Seg>(open[0]); open.RemoveAt(0);
                bool grew = true;
                while (grew && chain[0].A.DistanceTo(chain[chain.Count - 1].B) > tol)
                {
                    grew = false;
                    var end = chain[chain.Count - 1].B;
                    for (int k = 0; k < open.Count; k++)
                    {
                        var o = open[k];
                        if (o[0].A.DistanceTo(end) < tol) chain.AddRange(o);
                        else if (o[o.Count - 1].B.DistanceTo(end) < tol) chain.AddRange(Enumerable.Reverse(o).Select(s => s.Reversed));
                        else continue;
                        open.RemoveAt(k); grew = true; break;
                    }
                }
                if (chain.Count > 1 && chain[0].A.DistanceTo(chain[chain.Count - 1].B) <= tol) result.Add(FromLoop(chain, null));
            }
            if (result.Count == 0 && curveSegments.Count > 0)
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "曲线未形成闭合环");
            return result;
        }

        private static Region FromLoop(List<Seg> segs, Entity props)
        {
            if (SelfIntersects(segs)) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "曲线自相交");
            var r = new Region();
            if (props != null) r.SetPropertiesFrom(props);
            r._loops.Add(segs);
            return r;
        }

        /// <summary>Two segments of the loop meet elsewhere than at the end point they share (near it where they touch tangentially).</summary>
        private static bool SelfIntersects(List<Seg> loop)
        {
            for (int i = 0; i < loop.Count; i++)
                for (int j = i + 1; j < loop.Count; j++)
                {
                    double near = 1e-5 * Math.Max(1, loop[i].Length + loop[j].Length);
                    foreach (var p in Seg.Intersections(loop[i], loop[j], false, false))
                        if (!(j == i + 1 && p.DistanceTo(loop[i].B) < near) && !(i == 0 && j == loop.Count - 1 && p.DistanceTo(loop[0].A) < near)) return true;
                }
            return false;
        }

        internal IEnumerable<List<Seg>> Loops => _loops;
        public double Area => Math.Abs(_loops.Sum(LoopArea));
        public double Perimeter => _loops.Sum(l => l.Sum(s => s.Length));
        public Vector3d Normal => Vector3d.ZAxis;
        public bool IsNull => _loops.Count == 0;

        internal static double LoopArea(List<Seg> loop) => loop.Sum(s => s.AreaTerm);

        internal override IEnumerable<Point3d> ExtentPoints() => SegExtentPoints(_loops.SelectMany(l => l));
        public override void TransformBy(Matrix3d m) { _loops = _loops.Select(l => l.Select(s => s.Transformed(m)).ToList()).ToList(); }
        public override void Explode(DBObjectCollection entitySet)
        {
            foreach (var loop in _loops)
                foreach (var s in loop) entitySet.Add(CopyPropsTo(Curve.FromSeg(s)));
        }
    }

    public class Hatch : Entity
    {
        private List<List<Seg>> _loops = new List<List<Seg>>();
        public string PatternName { get; private set; } = "SOLID";
        public HatchPatternType PatternType { get; private set; } = HatchPatternType.PreDefined;
        public bool Associative { get; set; }
        public Color BackgroundColor { get; set; }
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;

        public void SetHatchPattern(HatchPatternType patType, string patName) { PatternType = patType; PatternName = patName; }
        /// <summary>
        /// This stub's body is empty. AutoCAD computes the hatch pattern's geometry here. Area in
        /// this stub is worked out directly from the stored loops, so it does not depend on this
        /// call.
        /// </summary>
        public void EvaluateHatch(bool underEstimateNumLines) { }

        /// <summary>A region gives its own loops; the curves of one call are joined end to end into their loops.</summary>
        public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjIds)
        {
            var curves = new DBObjectCollection();
            foreach (ObjectId id in dbObjIds)
            {
                var o = id.Resident;
                if (o is Region r) _loops.AddRange(r.Loops.Select(l => new List<Seg>(l)));
                else if (o is Curve c) curves.Add(c);
                else throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "填充边界无效");
            }
            if (curves.Count > 0)
                foreach (Region r in Region.CreateFromCurves(curves)) _loops.AddRange(r.Loops);
        }

        /// <summary>Loops inside an odd number of other loops are holes.</summary>
        public double Area
        {
            get
            {
                double total = 0;
                foreach (var loop in _loops)
                {
                    var probe = loop[0].At(0.5);
                    int depth = _loops.Count(o => !ReferenceEquals(o, loop) && Inside(o, probe));
                    total += (depth % 2 == 0 ? 1 : -1) * Math.Abs(Region.LoopArea(loop));
                }
                return total;
            }
        }

        private static bool Inside(List<Seg> loop, Point3d p)
        {
            var pts = loop.SelectMany(s => s.IsArc ? Enumerable.Range(0, 16).Select(i => s.At(i / 16.0)) : new[] { s.A }).ToList();
            bool inside = false;
            for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
                if ((pts[i].Y > p.Y) != (pts[j].Y > p.Y) && p.X < (pts[j].X - pts[i].X) * (p.Y - pts[i].Y) / (pts[j].Y - pts[i].Y) + pts[i].X)
                    inside = !inside;
            return inside;
        }

        internal override IEnumerable<Point3d> ExtentPoints() => SegExtentPoints(_loops.SelectMany(l => l));
        public override void TransformBy(Matrix3d m) { _loops = _loops.Select(l => l.Select(s => s.Transformed(m)).ToList()).ToList(); }
    }

    public class Solid3d : Entity
    {
        private List<List<Seg>> _profile = new List<List<Seg>>();
        private double _height;
        public Solid3d() { }
        /// <summary>
        /// This stub ignores taperAngle and keeps only the profile and the height. Volume is
        /// therefore profile area times height. AutoCAD tapers the side faces by this angle, which
        /// changes both the shape and the volume.
        /// </summary>
        public void Extrude(Region region, double height, double taperAngle)
        {
            _profile = region.Loops.Select(l => new List<Seg>(l)).ToList();
            _height = height;
        }
        public double Height => _height;
        public double Volume => Math.Abs(_profile.Sum(Region.LoopArea) * _height);
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            foreach (var p in SegExtentPoints(_profile.SelectMany(l => l))) { yield return p; yield return new Point3d(p.X, p.Y, p.Z + _height); }
        }
        public override void TransformBy(Matrix3d m) { _profile = _profile.Select(l => l.Select(s => s.Transformed(m)).ToList()).ToList(); }
    }

    public class DBText : Entity
    {
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public string TextString { get; set; } = "";
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            yield return Position;
            // Extents are estimated here at 0.8 × Height per character along +X, ignoring
            // Rotation, alignment and the font. AutoCAD measures the real glyph outlines.
            yield return new Point3d(Position.X + Height * 0.8 * TextString.Length, Position.Y + Height, Position.Z);
        }
        public override void TransformBy(Matrix3d m) { Position = Position.TransformBy(m); AlignmentPoint = AlignmentPoint.TransformBy(m); }
    }


    public class MText : Entity
    {
        public Point3d Location { get; set; }
        public string Contents { get; set; } = "";
        /// <summary>
        /// This stub gives only the insertion point, so its extents have zero size. AutoCAD's
        /// extents cover the whole text block.
        /// </summary>
        internal override IEnumerable<Point3d> ExtentPoints() { yield return Location; }
        public override void TransformBy(Matrix3d m) => Location = Location.TransformBy(m);
    }

    public class DBPoint : Entity
    {
        public DBPoint() { }
        public DBPoint(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        internal override IEnumerable<Point3d> ExtentPoints() { yield return Position; }
        public override void TransformBy(Matrix3d m) => Position = Position.TransformBy(m);
    }

    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }
        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public string Name => (BlockTableRecord.Resident as BlockTableRecord)?.Name;
        /// <summary>
        /// Only ScaleFactors.X is used here, so every block is scaled uniformly. AutoCAD's block
        /// transform scales X, Y and Z by their own factors.
        /// </summary>
        public Matrix3d BlockTransform =>
            Matrix3d.Displacement(Position - Point3d.Origin) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin) * Matrix3d.Scaling(ScaleFactors.X, Point3d.Origin);

        private IEnumerable<Entity> Definition()
        {
            if (!(BlockTableRecord.Resident is BlockTableRecord btr)) yield break;
            foreach (ObjectId id in btr) if (id.Resident is Entity e) yield return e;
        }
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            var any = false;
            foreach (var e in Definition())
                foreach (var p in e.ExtentPoints()) { any = true; yield return p.TransformBy(BlockTransform); }
            if (!any) yield return Position;
        }
        public override void TransformBy(Matrix3d m)
        {
            var x = (Position + Vector3d.XAxis).TransformBy(m); Position = Position.TransformBy(m);
            // Only the position and rotation follow the matrix here. Any scaling or mirroring in
            // the matrix is not carried into ScaleFactors, unlike AutoCAD, where a scaling
            // transform changes the reference's scale factors.
            Rotation += Math.Atan2(x.Y - Position.Y, x.X - Position.X) - 0;
        }
        public override void Explode(DBObjectCollection entitySet)
        {
            foreach (var e in Definition()) { var c = (Entity)e.Clone(); c.TransformBy(BlockTransform); entitySet.Add(c); }
        }
    }

    public struct Scale3d
    {
        public Scale3d(double factor) { X = Y = Z = factor; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>An object whose application is absent; the plug-in only recognises it.</summary>
    public class ProxyEntity : Entity
    {
        internal override IEnumerable<Point3d> ExtentPoints() { yield break; }
        public override void TransformBy(Matrix3d m) { }
    }
}
