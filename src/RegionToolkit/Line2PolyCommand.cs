/*
 * Builds one closed lightweight polyline from selected lines, arcs and polylines that outline a
 * region. The curves are cloned into memory and shifted so the first curve's start sits at the
 * origin. They are then split at mutual crossings, chained end to start within a tolerance
 * (bridging short gaps with new lines), converted into vertices and bulges, and shifted back
 * before a single write to model space. If no next curve can be found, a red point is placed at
 * the loose end in drawing coordinates and no polyline is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;


namespace RegionToolkit
{
    public static class Line2PolyCommand
    {
        /// <summary>
        /// Serves both as the point-equality tolerance for chaining and as the gap-bridging limit;
        /// in drawing units, so endpoints up to 50 units apart count as one point.
        /// </summary>
        const double Tol = 50d;   // 端点配对与吸附

        // 自动打断默认容差（可改）
        const double BreakTol = 50d;

        // 补线容差
        const double PatchTol = 50d;
        /// <summary>
        /// The selected curves are never modified; only the new polyline is written, or a red
        /// marker point on failure.
        /// </summary>
        [CommandMethod("LINES2POLY")]
        public static void LinesToClosedPolyline()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // 1. 选择构成闭合区域的线
            PromptSelectionOptions pso = new PromptSelectionOptions
            {
                MessageForAdding = "\n选择围成面的线（LINE / ARC / LWPOLYLINE）：",
                MessageForRemoval = "\n移除线："
            };
            SelectionFilter filter = new SelectionFilter(
                new[] { new TypedValue((int)DxfCode.Start, "LINE,ARC,LWPOLYLINE") }
            );
            PromptSelectionResult psr = ed.GetSelection(pso, filter);
            // Cancelling leaves the drawing unchanged.
            if (psr.Status != PromptStatus.OK) return;

            // 2. 把所有图元克隆到内存，记录原始坐标（整体平移到原点计算，算完再移回去）
            List<Curve> src = new List<Curve>();
            Point3d? origin = null;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in psr.Value.GetObjectIds())
                {
                    Curve cv = tr.GetObject(id, OpenMode.ForRead) as Curve;
                    // One non-planar or non-curve entity aborts the whole command before anything
                    // is written.
                    if (cv == null || !cv.IsPlanar)          // 确保可用
                    {
                        ed.WriteMessage($"\n⚠️ 非平面或非 Curve：{id.Handle}");
                        return;
                    }
                    // The clones live outside the database, so the later shifting, splitting and
                    // reversing never touch the drawing's entities.
                    src.Add((Curve)cv.Clone());               // 拷贝到内存
                    if (origin == null)                       // 第一条整体平移到原点
                        origin = cv.StartPoint;
                }
                tr.Commit();
            }
            if (origin == null) return;

            // Only X and Y are shifted. For example, a first start at (1000, 2000, 0) gives a
            // shift of (-1000, -2000, 0), and the finished polyline is later moved by (1000, 2000,
            // 0).
            Vector3d shift = new Vector3d(-origin.Value.X, -origin.Value.Y, 0d);
            Matrix3d toOrigin = Matrix3d.Displacement(shift);
            foreach (Curve c in src) c.TransformBy(toOrigin);   // 内存坐标系瞬间平移到原点

            // 3. 自动打断闭合依据
            AutoBreakAtIntersections(src);

            // 4. 顺序把线段串成首尾相连的有序列表（内存坐标）
            List<Curve> ordered = OrderCurvesIntoLoop(src, ed, shift);
            // Null means a red marker was already drawn and reported.
            if (ordered == null) return;   // 存在断点

            // 5. 生成闭合二维多段线（相对坐标系）
            Polyline pl = BuildPolyline(ordered, ed);
            if (pl == null) return;

            // 把「原点→原坐标」整体平移回去
            pl.TransformBy(Matrix3d.Displacement(-shift));

            // 6. 写回数据库
            using (doc.LockDocument())
            {
                // The polyline is added only after every check has passed, so a failure leaves no
                // partial result.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    btr.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);
                    tr.Commit();
                }
            }

            // The vertex count includes any bridging or closing vertices that were added.
            ed.WriteMessage($"\n✅ LINES2POLY 完成，顶点数：{pl.NumberOfVertices}");
        }

        // 1. 自动打断
        static void AutoBreakAtIntersections(List<Curve> src)
        {
            // Keyed by curve reference; each curve collects the parameters where it must be split.
            Dictionary<Curve, HashSet<double>> breakDict = new Dictionary<Curve, HashSet<double>>();

            // ① 在内存里两两求交
            for (int i = 0; i < src.Count; i++)
            {
                // Starting j at i + 1 tests each unordered pair exactly once.
                for (int j = i + 1; j < src.Count; j++)
                {
                    Curve c1 = src[i];
                    Curve c2 = src[j];
                    Point3dCollection pts = new Point3dCollection();
                    // OnBothOperands keeps only points that lie on both actual curves, not on
                    // their extensions.
                    c1.IntersectWith(c2, Intersect.OnBothOperands, pts, IntPtr.Zero, IntPtr.Zero);
                    foreach (Point3d p in pts)
                    {
                        // Crossings within BreakTol of an end do not split that curve. For
                        // example, a line from (0,0) to (1000,0) crossed at (30,0) stays whole,
                        // while a crossing at (500,0) splits it.
                        if (p.DistanceTo(c1.StartPoint) > BreakTol && p.DistanceTo(c1.EndPoint) > BreakTol)
                            AddParam(c1, c1.GetParameterAtPoint(p), breakDict);
                        if (p.DistanceTo(c2.StartPoint) > BreakTol && p.DistanceTo(c2.EndPoint) > BreakTol)
                            AddParam(c2, c2.GetParameterAtPoint(p), breakDict);
                    }
                }
            }

            // ② 打断 & 替换内存引用
            List<Curve> newSrc = new List<Curve>();
            foreach (Curve cv in src)
            {
                if (!breakDict.ContainsKey(cv))
                {
                    newSrc.Add(cv);
                    continue;
                }

                // The set drops exact duplicate parameters, and they are passed in ascending
                // order.
                double[] ts = breakDict[cv].OrderBy(t => t).ToArray();
                DoubleCollection dc = new DoubleCollection(ts);
                DBObjectCollection pieces = cv.GetSplitCurves(dc);
                // If splitting yields nothing, the unsplit curve is kept.
                if (pieces == null || pieces.Count == 0)
                {
                    newSrc.Add(cv);
                    continue;
                }
                foreach (Curve piece in pieces)
                {
                    // Each piece is cloned before being disposed, so the kept curve no longer
                    // depends on the returned collection.
                    newSrc.Add((Curve)piece.Clone());   // 再克隆一次脱离 pieces
                    piece.Dispose();
                }
                // The split curve is replaced by its pieces, so the curve itself is released.
                cv.Dispose();                           // 已由打断后的段替换
            }

            // 把新列表送回调用者
            src.Clear();
            // The caller's list is refilled rather than replaced, so its reference stays valid.
            src.AddRange(newSrc);
        }

        /// <summary>
        /// Creates the parameter set for a curve the first time it is needed.
        /// </summary>
        static void AddParam(Curve cv, double t, Dictionary<Curve, HashSet<double>> dict)
        {
            if (!dict.TryGetValue(cv, out HashSet<double> set))
                dict[cv] = set = new HashSet<double>();
            set.Add(t);
        }

        // 2. 按下一段起点循环添加其他段线==核心方法，构建一个由线段组成的闭合循环（含断点提示+自动补线）。
        static List<Curve> OrderCurvesIntoLoop(List<Curve> segs,
                                      Editor ed,
                                      Vector3d shift)   // 传入平移量
        {
            // Both the point and the vector tolerance use Tol; only point equality is tested here.
            Tolerance tol = new Tolerance(Tol, Tol);
            HashSet<Curve> pool = new HashSet<Curve>(segs);

            // The loop starts from whatever curve the set yields first, in that curve's own
            // direction.
            List<Curve> loop = new List<Curve> { pool.First() };
            pool.Remove(loop[0]);

            // 所有绘图统一用的逆平移矩阵（原点系 → 原坐标）
            Matrix3d fromOrigin = Matrix3d.Displacement(-shift);

            while (pool.Count > 0)
            {
                // Greedy chaining: the first pool curve with either end at the current head is
                // taken.
                Point3d head = loop.Last().EndPoint;
                Curve next = pool.FirstOrDefault(cv =>
                    head.IsEqualTo(cv.StartPoint, tol) ||
                    head.IsEqualTo(cv.EndPoint, tol));

                if (next != null)
                {
                    // If the match touches the head at its end, it is reversed in memory so its
                    // start meets the head.
                    if (head.IsEqualTo(next.EndPoint, tol)) next.ReverseCurve();
                    loop.Add(next);
                    pool.Remove(next);
                    continue;
                }

                // 找最近断点
                Point3d? nearest = null;
                // When nothing matches, the pool endpoint nearest the head is searched.
                double minDist = double.MaxValue;
                foreach (var cv in pool)
                {
                    double d1 = head.DistanceTo(cv.StartPoint);
                    double d2 = head.DistanceTo(cv.EndPoint);
                    if (d1 < minDist) { minDist = d1; nearest = cv.StartPoint; }
                    if (d2 < minDist) { minDist = d2; nearest = cv.EndPoint; }
                }

                // 尝试补线（线内存系）
                if (nearest.HasValue && minDist <= Tol)
                {
                    // The bridging line does not consume a pool curve; the next pass matches that
                    // curve from the new head.
                    Line fill = new Line(head, nearest.Value);
                    loop.Add(fill);
                    continue;
                }

                // 补线失败 → 画红点（原坐标系）
                Point3d drawingPt = head.TransformBy(fromOrigin);
                // The red marker is written in its own committed transaction, so it remains even
                // though the command stops.
                using (Transaction tr = ed.Document.Database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(ed.Document.Database), OpenMode.ForWrite);
                    DBPoint pt = new DBPoint(drawingPt) { ColorIndex = 1 };
                    btr.AppendEntity(pt);
                    tr.AddNewlyCreatedDBObject(pt, true);
                    tr.Commit();
                }
                ed.WriteMessage($"\n❌ 断点：{drawingPt}  (原图坐标，已放红点)");
                return null;
            }

            // If the last end does not meet the first start, a closing line is added so the chain
            // forms a loop.
            if (!loop.Last().EndPoint.IsEqualTo(loop[0].StartPoint, tol))
                loop.Add(new Line(loop.Last().EndPoint, loop[0].StartPoint));

            return loop;
        }

        // 4. 根据线段集合构建闭合二维多段线
        static Polyline BuildPolyline(List<Curve> ordered, Editor ed)
        {
            // Closed supplies the segment from the last vertex back to the first.
            Polyline pl = new Polyline { Closed = true };
            int idx = 0;

            foreach (Curve cv in ordered)
            {
                switch (cv)
                {
                    case Line ln:
                        // A line contributes only its start point with zero bulge; its end is the
                        // next curve's start.
                        pl.AddVertexAt(idx++, ln.StartPoint.To2d(), 0d, 0d, 0d);
                        break;

                    case Arc a:
                        // Bulge is the tangent of a quarter of the swept angle; a 180° arc gives
                        // tan(45°) = 1, and the sign carries the direction: an arc runs counter-clockwise
                        // about its normal, so a reversed arc (normal -Z) runs clockwise.
                        double bulge = Math.Tan(Math.Abs(a.TotalAngle) / 4.0);
                        if (a.Normal.Z < 0) bulge = -bulge;
                        pl.AddVertexAt(idx++, a.StartPoint.To2d(), bulge, 0d, 0d);
                        break;

                    // Vertices of an existing polyline are copied as they stand, each with the bulge of
                    // the segment it starts; an open one's last vertex is the next curve's start, while a
                    // closed one keeps its last vertex so that its closing segment runs to the next start.
                    case Polyline oldPl:
                        for (int v = 0; v < (oldPl.Closed ? oldPl.NumberOfVertices : oldPl.NumberOfVertices - 1); v++)
                            pl.AddVertexAt(idx++, oldPl.GetPoint2dAt(v), oldPl.GetBulgeAt(v), 0d, 0d);
                        break;

                    default:
                        // Any other curve type aborts; returning null means the caller writes
                        // nothing.
                        ed.WriteMessage($"\n⚠️ 未支持类型：{cv.GetType().Name}");
                        return null;
                }
            }

            // 闭合点：与首点重合时由 Closed 闭合，不再重复
            if (!ordered.Last().EndPoint.IsEqualTo(ordered[0].StartPoint))
                pl.AddVertexAt(idx, ordered.Last().EndPoint.To2d(), 0d, 0d, 0d);
            // The polyline is still in origin-shifted coordinates; the caller moves it back.
            return pl;
        }

        // 扩展方法：Point3d → Point2d
        static Point2d To2d(this Point3d p) => new Point2d(p.X, p.Y);
    }
}
