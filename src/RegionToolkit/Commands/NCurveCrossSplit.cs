/*
 * Adds a command that cuts each selected curve down to the stretch between its first and last
 * crossing with the other selected curves. Every pair of curves whose bounding boxes overlap is
 * intersected, and each crossing point is recorded against both curves as that curve's own
 * parameter. Each curve with at least two recorded crossings is split at its smallest and largest
 * parameter, and the piece between them is kept. All reading and writing happens in one
 * transaction, which is committed only after the new pieces are added to the current space.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System.Collections.Generic;
using System.Linq;

namespace RegionToolkit.Commands
{
    /// <summary>
    /// N 曲线“交-交”分割命令：全局求交 → 每条曲线交点按参数排序 → 截取首末交点之间的非零长度子段
    /// </summary>
    public class NCurveCrossSplit : IExtensionApplication
    {
        /// <summary>
        /// Load and unload hooks required by IExtensionApplication; nothing is set up or released
        /// here.
        /// </summary>
        public void Initialize() { }
        public void Terminate() { }

        [CommandMethod("NCurveSplitByCross")]
        public void NCurveSplitByCross()
        {
            // ----------------- 1. 获取 AutoCAD 上下文 -----------------
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // The transaction is opened before selection so the curves opened below belong to it;
            // every early return disposes it without Commit, which aborts it, and nothing had been
            // written.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // ----------------- 2. 选择曲线 -----------------
                SelectionFilter filter = new SelectionFilter(new[]
                {
                    new TypedValue((int)DxfCode.Start, "LINE,ARC,ELLIPSE,*POLYLINE,SPLINE")
                });

                // The filter above admits lines, arcs, ellipses, splines and any type ending in
                // POLYLINE (the wildcard covers lightweight and old-style polylines); circles are
                // not in the list.
                PromptSelectionResult psr = ed.GetSelection(new PromptSelectionOptions
                {
                    MessageForAdding = "\n选择 n 条曲线："
                }, filter);

                // A cancelled prompt or an empty selection ends the command here.
                if (psr.Status != PromptStatus.OK) return;

                List<Curve> curves = new List<Curve>();
                foreach (SelectedObject so in psr.Value)
                {
                    if (so == null) continue;
                    // The as-cast drops any selected object that is not a Curve.
                    Curve c = tr.GetObject(so.ObjectId, OpenMode.ForRead) as Curve;
                    if (c != null) curves.Add(c);
                }
                // With fewer than two curves there is no pair to intersect.
                if (curves.Count < 2)
                {
                    ed.WriteMessage("\n>>> 至少选择两条曲线。");
                    return;
                }

                // ----------------- 3. 全局求交，收集每条曲线上的“交-交”参数 -----------------
                // 结构：Dictionary<Curve, List<(参数, 点)>>
                Dictionary<Curve, List<Tuple<double, Point3d>>> hitMap =
                    new Dictionary<Curve, List<Tuple<double, Point3d>>>();
                // Every curve gets an empty list up front, so hitMap[c1] and hitMap[c2] below
                // never miss a key, and curves with no crossings still appear in the loop of step
                // 4.
                foreach (Curve c in curves)
                    hitMap[c] = new List<Tuple<double, Point3d>>();

                // Each unordered pair is visited once (j starts at i + 1), so n curves give
                // n(n-1)/2 tests, for example 4 curves give 6 pairs.
                for (int i = 0; i < curves.Count - 1; i++)
                {
                    Curve c1 = curves[i];
                    // The extents of c1 are read once per outer pass and reused for every c2.
                    Extents3d e1 = c1.GeometricExtents;
                    for (int j = i + 1; j < curves.Count; j++)
                    {
                        Curve c2 = curves[j];
                        Extents3d e2 = c2.GeometricExtents;
                        // The cheap box test skips IntersectWith for pairs that cannot meet.
                        if (!ExtentsIntersect(e1, e2)) continue;

                        // 求交
                        Point3dCollection pts = new Point3dCollection();
                        // OnBothOperands keeps only points lying on both curves as drawn, not on
                        // their extensions; the zero markers apply the test to the whole entities.
                        c1.IntersectWith(c2, Intersect.OnBothOperands, pts, System.IntPtr.Zero, System.IntPtr.Zero);

                        foreach (Point3d p in pts)
                        {
                            // 记录到 c1、c2 对应的参数
                            hitMap[c1].Add(Tuple.Create(c1.GetParameterAtPoint(p), p));
                            // The same point is stored on both curves, each with its own
                            // parameter; a point shared by three curves lands on each of them more
                            // than once, which is harmless because only the extreme parameters are
                            // used.
                            hitMap[c2].Add(Tuple.Create(c2.GetParameterAtPoint(p), p));
                        }
                    }
                }

                // ----------------- 4. 对每条曲线做排序 + 切割 -----------------
                List<Curve> created = new List<Curve>();
                foreach (var kv in hitMap)
                {
                    Curve src = kv.Key;
                    List<Tuple<double, Point3d>> cuts = kv.Value;
                    // A single crossing gives no span between two cuts.
                    if (cuts.Count < 2) continue; // 至少要有两个交点才能切

                    // 按参数排序
                    cuts.Sort((a, b) => a.Item1.CompareTo(b.Item1));

                    double p0 = cuts[0].Item1;
                    double p1 = cuts[cuts.Count - 1].Item1;
                    // All hits at one parameter, for example the same point recorded twice, would
                    // give an empty span; the tolerance is in parameter units, not length.
                    if (System.Math.Abs(p1 - p0) < 1e-8) continue; // 零长度段丢弃

                    // A null result means no split piece matched the span, and that curve is
                    // skipped.
                    Curve seg = SubCurveBetweenParams(src, p0, p1);
                    if (seg != null) created.Add(seg);
                }

                // No pieces means nothing to add; the return aborts the transaction and the
                // drawing is unchanged.
                if (created.Count == 0)
                {
                    ed.WriteMessage("\n>>> 没有生成任何子段（交点不足或曲线不支持分割）。");
                    return;
                }

                // ----------------- 5. 写入当前布局 -----------------
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                foreach (Curve seg in created)
                {
                    // The split results are not database-resident. Clones are appended instead,
                    // and the originals in created are disposed once cloned.
                    Entity ent = (Entity)seg.Clone();
                    seg.Dispose();
                    btr.AppendEntity(ent);
                    // AddNewlyCreatedDBObject must follow AppendEntity so the transaction takes
                    // ownership of the new entity.
                    tr.AddNewlyCreatedDBObject(ent, true);
                }

                tr.Commit();
                // The count is at most one piece per selected curve.
                ed.WriteMessage($"\n>>> 已生成 {created.Count} 条“交-交”子段。");
            }
        }

        #region 辅助
        /// <summary>
        /// Two axis-aligned boxes overlap unless one lies wholly past the other on some axis; the
        /// comparisons are strict, so boxes that only touch (a.MaxPoint.X 5, b.MinPoint.X 5) count
        /// as overlapping.
        /// </summary>
        private static bool ExtentsIntersect(Extents3d a, Extents3d b)
        {
            return !(a.MaxPoint.X < b.MinPoint.X || a.MinPoint.X > b.MaxPoint.X ||
                     a.MaxPoint.Y < b.MinPoint.Y || a.MinPoint.Y > b.MaxPoint.Y ||
                     a.MaxPoint.Z < b.MinPoint.Z || a.MinPoint.Z > b.MaxPoint.Z);
        }

        /// <summary>
        /// 用起止参数切一段曲线
        /// </summary>
        private Curve SubCurveBetweenParams(Curve src, double p1, double p2)
        {
            // The parameters are put in ascending order because pts[0] must be the start of the
            // wanted piece.
            if (p2 < p1)
            {
                double tmp = p1;
                p1 = p2;
                p2 = tmp;
            }

            Point3dCollection pts = new Point3dCollection();
            // The cut points are derived from the parameters, so the end-matching below compares
            // against points exactly on the curve.
            pts.Add(src.GetPointAtParameter(p1));
            pts.Add(src.GetPointAtParameter(p2));

            // The piece returned runs from the first cut point to the last. A cut point at the
            // curve's start or end gives no piece before or after it, so the pieces are matched by
            // their ends rather than counted; on a closed curve cut at its start none matches and
            // the result is null. The other pieces are not used and are disposed.
            DBObjectCollection res = src.GetSplitCurves(pts);
            // Piece ends are matched within 1e-6 in both point and vector tolerance.
            Tolerance tol = new Tolerance(1e-6, 1e-6);
            Curve sub = null;
            foreach (Curve piece in res)
            {
                // Only the first matching piece is kept; any later match is disposed with the
                // rest.
                if (sub == null && piece.StartPoint.IsEqualTo(pts[0], tol) && piece.EndPoint.IsEqualTo(pts[1], tol)) sub = piece;
                else piece.Dispose();
            }
            // A null return is skipped by the caller.
            return sub;
        }
        #endregion
    }
}
