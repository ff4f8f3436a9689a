// Stand-in host for AutoCAD: the few native commands the plug-in sends or needs (LINE, PLINE, CIRCLE, ARC, JOIN, RIBBON, LIST, QUIT).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCADHost
{
    internal static class NativeCommands
    {
        /// <summary>Set when a native command ends by Esc, so the host raises CommandCancelled.</summary>
        internal static bool Cancelled;

        internal static void Register(Dictionary<string, Action> commands)
        {
            commands["LINE"] = LineCommand;
            commands["PLINE"] = PlineCommand;
            commands["CIRCLE"] = CircleCommand;
            commands["ARC"] = ArcCommand;
            commands["JOIN"] = JoinCommand;
            // Only the variable is set here. In AutoCAD, the RIBBON command opens the ribbon, and
            // RIBBONSTATE is read-only.
            commands["RIBBON"] = () => CoreApp.SetSystemVariable("RIBBONSTATE", (short)1);
            commands["LIST"] = ListCommand;
            commands["QUIT"] = Host.Quit;
        }

        private static Editor Ed => CoreApp.DocumentManager.MdiActiveDocument.Editor;
        private static Database Db => CoreApp.DocumentManager.MdiActiveDocument.Database;

        private static ObjectId Append(Entity e)
        {
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForWrite);
                e.Layer = ((LayerTableRecord)tr.GetObject(Db.Clayer, OpenMode.ForRead)).Name;
                var id = ms.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
                tr.Commit();
                return id;
            }
        }

        private static bool Point(string message, out Point3d p)
        {
            var r = Ed.GetPoint(message);
            p = r.Value;
            if (r.Status == PromptStatus.Cancel) Cancelled = true;
            return r.Status == PromptStatus.OK;
        }

        private static void LineCommand()
        {
            if (!Point("\n指定第一个点: ", out var prev)) return;
            // The prompt offers U, but no keyword is registered here. AutoCAD's LINE takes back
            // the last segment on U and also offers Close.
            while (Point("\n指定下一点或 [放弃(U)]: ", out var next)) { Append(new Line(prev, next)); prev = next; }
        }

        private static void PlineCommand()
        {
            if (!Point("\n指定起点: ", out var first)) return;
            var pl = new Polyline();
            pl.AddVertexAt(0, new Point2d(first.X, first.Y), 0, 0, 0);
            pl.Elevation = first.Z;
            while (true)
            {
                var opts = new PromptPointOptions("\n指定下一个点或 [闭合(C)]: ");
                // Close is the only option here. AutoCAD's PLINE also has Arc, Halfwidth, Length,
                // Undo and Width, so here every segment is straight with zero width.
                opts.Keywords.Add("C");
                var r = Ed.GetPoint(opts);
                if (r.Status == PromptStatus.Keyword) { pl.Closed = true; break; }
                if (r.Status == PromptStatus.Cancel) { Cancelled = true; break; }
                if (r.Status != PromptStatus.OK) break;
                pl.AddVertexAt(pl.NumberOfVertices, new Point2d(r.Value.X, r.Value.Y), 0, 0, 0);
            }
            if (pl.NumberOfVertices >= 2 && !Cancelled) Append(pl);
        }

        /// <summary>
        /// Only centre and radius are asked here, whereas AutoCAD's CIRCLE also offers 3P, 2P, Ttr
        /// and a diameter.
        /// </summary>
        private static void CircleCommand()
        {
            if (!Point("\n指定圆的圆心: ", out var c)) return;
            var r = Ed.GetDistance(new PromptDistanceOptions("\n指定圆的半径: ") { AllowZero = false, AllowNegative = false });
            if (r.Status != PromptStatus.OK) { Cancelled = r.Status == PromptStatus.Cancel; return; }
            Append(new Circle(c, Vector3d.ZAxis, r.Value));
        }

        private static void ArcCommand()
        {
            // The order here is always centre, start, end. AutoCAD's ARC asks for a start point by
            // default and offers Center only as an option.
            if (!Point("\n指定圆弧的圆心: ", out var c) || !Point("\n指定圆弧的起点: ", out var s) || !Point("\n指定圆弧的端点(逆时针): ", out var e)) return;
            Append(new Arc(c, c.DistanceTo(s), Math.Atan2(s.Y - c.Y, s.X - c.X), Math.Atan2(e.Y - c.Y, e.X - c.X)));
        }

        /// <summary>Joins the pickfirst (else selected) curves that meet end to end into one polyline each chain.</summary>
        private static void JoinCommand()
        {
            var sel = Ed.SelectImplied();
            if (sel.Status != PromptStatus.OK) sel = Ed.GetSelection(new SelectionFilter(new[] { new TypedValue(0, "LINE,ARC,LWPOLYLINE") }));
            if (sel.Status != PromptStatus.OK) return;
            Ed.SetImpliedSelection(new ObjectId[0]);
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var pieces = sel.Value.GetObjectIds().Select(id => tr.GetObject(id, OpenMode.ForWrite)).OfType<Curve>()
                    .Where(c => c is Line || c is Arc || (c is Polyline p && !p.Closed)).ToList();
                int joined = 0;
                while (pieces.Count > 0)
                {
                    var first = pieces[0]; pieces.RemoveAt(0);
                    var chain = first.Segments();
                    var used = new List<Curve> { first };
                    bool grew = true;
                    while (grew)
                    {
                        grew = false;
                        foreach (var c in pieces.ToList())
                        {
                            var segs = c.Segments();
                            if (segs.Count == 0) continue;
                            Point3d head = chain[0].A, tail = chain[chain.Count - 1].B;
                            const double tol = 1e-6;
                            if (segs[0].A.DistanceTo(tail) < tol) chain.AddRange(segs);
                            else if (segs[segs.Count - 1].B.DistanceTo(tail) < tol) chain.AddRange(Enumerable.Reverse(segs).Select(s => s.Reversed));
                            else if (segs[segs.Count - 1].B.DistanceTo(head) < tol) chain.InsertRange(0, segs);
                            else if (segs[0].A.DistanceTo(head) < tol) chain.InsertRange(0, Enumerable.Reverse(segs).Select(s => s.Reversed));
                            else continue;
                            pieces.Remove(c); used.Add(c); grew = true;
                        }
                    }
                    if (used.Count < 2) continue;
                    var pl = Polyline.FromSegs(chain, chain[0].A.DistanceTo(chain[chain.Count - 1].B) < 1e-6);
                    pl.SetPropertiesFrom(first);
                    var ms = (BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForWrite);
                    ms.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);
                    foreach (var c in used) c.Erase();
                    joined += used.Count;
                }
                tr.Commit();
                Ed.WriteMessage(joined > 0 ? $"\n已将 {joined} 个对象合并为多段线。" : "\n没有可合并的对象。");
            }
        }

        private static void ListCommand()
        {
            var sel = Ed.GetSelection();
            if (sel.Status != PromptStatus.OK) { Cancelled = sel.Status == PromptStatus.Cancel; return; }
            using (var tr = Db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var id in sel.Value.GetObjectIds())
                {
                    var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                    var s = $"\n{DBObject.DxfNameOf(e.GetType())}  图层: {e.Layer}  颜色: {e.Color}  句柄 = {e.Handle}";
                    if (e is Curve c)
                        s += $"\n  起点 {Fmt(c.StartPoint)}  端点 {Fmt(c.EndPoint)}  长度 {c.Length:0.####}" + (c.Closed ? $"  闭合  面积 {c.Area:0.####}" : "");
                    if (e is Region r) s += $"\n  面积 {r.Area:0.####}  周长 {r.Perimeter:0.####}";
                    if (e is Hatch h) s += $"\n  图案 {h.PatternName}  面积 {h.Area:0.####}";
                    if (e is Solid3d so) s += $"\n  高度 {so.Height:0.####}  体积 {so.Volume:0.####}";
                    if (e is DBText t) s += $"\n  文字 \"{t.TextString}\"  位置 {Fmt(t.Position)}";
                    if (e is BlockReference b) s += $"\n  块 {b.Name}  位置 {Fmt(b.Position)}";
                    if (e.XData != null) s += "\n  扩展数据: " + string.Join(" ", e.XData.AsArray().Select(tv => $"({tv.TypeCode} {tv.Value})"));
                    Ed.WriteMessage(s);
                }
                tr.Commit();
            }
        }

        private static string Fmt(Point3d p) => $"X={p.X:0.####} Y={p.Y:0.####} Z={p.Z:0.####}";
    }
}
