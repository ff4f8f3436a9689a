/*
 * Adds AutoCAD commands that tag regions and hatches with a construct name stored under the
 * REGION_NAME XData application. NEWCONSTRUCT takes selected regions and closed lightweight
 * polylines, turns each polyline into regions, then writes the name onto every region and builds
 * an associative solid highlight hatch for it. The hatch boundary comes from the region's exploded
 * curves, which are cloned into the drawing and chained into loops with the largest loop first.
 * NEWHATCH writes the name onto existing hatches and restyles them. EXTRACTAREA checks a feature
 * flag, runs NEWCONSTRUCT, then refreshes or opens the panel. Each command makes all its changes
 * in one transaction under a document lock, and the highlight layer is created only when it is
 * first needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using AcException = Autodesk.AutoCAD.Runtime.Exception;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RegionToolkit
{
    /// <summary>
    /// Implementing IExtensionApplication makes AutoCAD call Initialize when the assembly loads and
    /// Terminate when it unloads.
    /// </summary>
    public class ConstructCommands : IExtensionApplication
    {
        /// <summary>
        /// Every highlight hatch made by NEWCONSTRUCT and every hatch restyled by NEWHATCH is put
        /// on this layer, which EnsureVisLayer creates in light pink if it is missing.
        /// </summary>
        public const string VisLayer = "QTO-CONSTRUCT-VIS";

        public void Initialize()
        {
            // The same call opens every command, because the drawing active at load time may not
            // be the one a command later writes XData into.
            RegionXDataHelper.EnsureRegAppRegistered();
        }

        public void Terminate() { }

        // ---------------------------------------------------------
        // 生成构件
        // ---------------------------------------------------------
        [CommandMethod("NEWCONSTRUCT")]
        public void NewConstruct()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            RegionXDataHelper.EnsureRegAppRegistered();

            // The DXF start filter offers only regions and lightweight polylines, so older 2D and
            // 3D polyline types can never be picked; the class check in the loop below matches
            // this.
            var filter = new SelectionFilter(new[] {
                new TypedValue((int)DxfCode.Start, "REGION,LWPOLYLINE")
            });

            PromptSelectionResult res = ed.GetSelection(
                new PromptSelectionOptions { MessageForAdding = "\n选择 Region 或闭合 Polyline：", MessageForRemoval = "\n移除对象：" },
                filter);
            if (res.Status != PromptStatus.OK) return;

            PromptResult nameRes = ed.GetString("\n输入构件名称：");
            if (nameRes.Status != PromptStatus.OK) return;
            // A blank or whitespace-only name falls back to the default; any other name is
            // trimmed, so "  Slab A " is stored as "Slab A".
            string constructName = string.IsNullOrWhiteSpace(nameRes.StringResult) ? "构件" : nameRes.StringResult.Trim();

            int ok = 0;
            int failed = 0;
            // The lock and the transaction cover every change. If a return or an exception comes
            // before Commit, the whole command is rolled back.
            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Regions built from polylines always go into model space, but each hatch goes
                    // into the space that owns its region.
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                    // 收集输入曲线
                    DBObjectCollection inputCollection = new DBObjectCollection();
                    // Holds both the regions that were selected and the ones built from polylines,
                    // so both kinds get the same naming and hatching below.
                    List<ObjectId> regionIds = new List<ObjectId>();

                    foreach (ObjectId id in res.Value.GetObjectIds())
                    {
                        // The class is checked through the ObjectId, so regions are not opened
                        // here.
                        if (id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(Region))))
                        {
                            regionIds.Add(id);
                        }
                        else if (id.ObjectClass.Name == "AcDbPolyline")
                        {
                            Polyline pl = (Polyline)tr.GetObject(id, OpenMode.ForRead);
                            // An open polyline cannot bound a region, so it is counted as a
                            // failure and skipped.
                            if (pl != null && pl.Closed)
                            {
                                // 使用 Clone 得到未加入数据库的新对象
                                inputCollection.Add(pl.Clone() as DBObject);
                            }
                            else failed++;
                        }
                    }

                    // 如果有多段线，尝试 CreateFromCurves
                    // Each closed polyline is a loop by itself, so each goes through CreateFromCurves
                    // alone: one that cannot bound a region (crossing itself) throws and is counted as
                    // a failure, without losing the others. The clone is disposed once used.
                    foreach (DBObject curve in inputCollection)
                    {
                        // Every region returned gets a name and a hatch.
                        DBObjectCollection createdRegions;
                        // The finally block runs on both paths, including the continue, so the
                        // clone is disposed whether or not a region was built.
                        try { createdRegions = Region.CreateFromCurves(new DBObjectCollection { curve }); }
                        catch (AcException) { failed++; continue; }
                        finally { curve.Dispose(); }
                        foreach (Region r in createdRegions)
                        {
                            // A region has a valid ObjectId only after it is appended and
                            // registered with the transaction, so its id is recorded after these
                            // calls.
                            ms.AppendEntity(r);
                            tr.AddNewlyCreatedDBObject(r, true);
                            regionIds.Add(r.ObjectId);
                        }
                    }

                    // 处理所有的 Region，添加 XData 并生成高亮填充
                    foreach (ObjectId rid in regionIds)
                    {
                        // Opened for write so the XData can be set. A region that already has a
                        // name gets the REGION_NAME entry written again with the new name.
                        Region region = (Region)tr.GetObject(rid, OpenMode.ForWrite);

                        // 添加构件名称 XData
                        region.XData = new ResultBuffer(
                            new TypedValue(1001, "REGION_NAME"),
                            new TypedValue(1000, constructName)
                        );

                        // 创建带有 Associative 关联和边界的红色填充
                        ObjectId hatchId = CreateHighlightHatch(tr, db, rid);
                        // Opened only for read, and handed to the binder together with the region
                        // it was built from.
                        Hatch newHatch = (Hatch)tr.GetObject(hatchId, OpenMode.ForRead);
                        RegionHatchBinder.BindRegionToHatch(db, tr, newHatch, region);

                        // The success count is per region, not per selected object, so a polyline
                        // that yields two regions adds two.
                        ok++;
                    }

                    tr.Commit();
                }
            }

            // Open polylines and failed region builds are counted as failures. Objects that match
            // neither branch of the selection loop are not counted, so the two totals need not add
            // up to the selection size.
            ed.WriteMessage($"\n构件创建完成：成功 {ok}，失败 {failed}。");
        }

        // ---------------------------------------------------------
        // 生成填充
        // ---------------------------------------------------------
        [CommandMethod("NEWHATCH")]
        public void NewHatch()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            RegionXDataHelper.EnsureRegAppRegistered();

            PromptSelectionOptions pso = new PromptSelectionOptions
            {
                MessageForAdding = "\n选择要提量的填充(HATCH)：",
                MessageForRemoval = "\n移除："
            };
            var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "HATCH") });

            PromptSelectionResult res = ed.GetSelection(pso, filter);
            if (res.Status != PromptStatus.OK) return;

            PromptResult nameRes = ed.GetString("\n输入构件名称：");
            if (nameRes.Status != PromptStatus.OK) return;
            // Same fallback and trimming as NEWCONSTRUCT, with a different default name.
            string constructName = string.IsNullOrWhiteSpace(nameRes.StringResult) ? "填充" : nameRes.StringResult.Trim();

            int ok = 0;
            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The layer is looked up or created once, before the loop, and shared by every
                    // hatch.
                    ObjectId visLayerId = EnsureVisLayer(db, tr);

                    foreach (ObjectId id in res.Value.GetObjectIds())
                    {
                        // Any non-hatch object is skipped and does not count toward ok.
                        Hatch hatch = tr.GetObject(id, OpenMode.ForWrite) as Hatch;
                        if (hatch == null) continue;

                        hatch.XData = new ResultBuffer(
                            new TypedValue(1001, "REGION_NAME"),
                            new TypedValue(1000, constructName)
                        );

                        // 设置图层、颜色和透明度
                        hatch.LayerId = visLayerId;
                        // Uses the same red and transparency value as CreateHighlightHatch, so
                        // tagged existing hatches look like the generated ones.
                        hatch.Color = Color.FromRgb(255, 0, 0);
                        hatch.Transparency = new Transparency(150);

                        ok++;
                    }
                    tr.Commit();
                }
            }
            ed.WriteMessage($"\n已成功提取 {ok} 个填充面积。");
        }

        // ---------------------------------------------------------
        // 统一命令：提取面积
        // ---------------------------------------------------------
        [CommandMethod("EXTRACTAREA")]
        public void ExtractArea()
        {
            // Without the flag the command stops after the alert and nothing is selected or
            // changed.
            if (!LicenseChecker.Has("Area"))
            {
                Application.ShowAlertDialog("该功能需要内测邀请号码。请关注公众号【fensalix】获取内测邀请号码。");
                return;
            }

            // 先执行构件创建，再刷新面板
            NewConstruct();

            // NewConstruct has already committed or rolled back its own transaction at this point.
            // The refresh also runs when the user cancelled the selection or the name prompt.
            try
            {
                var panel = RegionCommands.GetCurrentPanel();
                if (panel != null)
                {
                    panel.RefreshData();
                }
                else
                {
                    // When there is no panel yet, the panel is shown instead of refreshed.
                    RegionCommands.EnsurePanelVisible();
                }
            }
            catch (System.Exception ex)
            {
                // A refresh failure goes only to debug output and is not reported to the user.
                Debug.WriteLine("[EXTRACTAREA] 刷新面板失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a solid hatch over one region and returns its id. The hatch and its boundary
        /// curves are appended to the region's owner space inside the caller's transaction, and
        /// nothing is committed here.
        /// </summary>
        ObjectId CreateHighlightHatch(Transaction tr, Database db, ObjectId regionId)
        {
            Region r = (Region)tr.GetObject(regionId, OpenMode.ForRead);
            BlockTableRecord ownerSpace = (BlockTableRecord)tr.GetObject(r.OwnerId, OpenMode.ForWrite);

            // Called once per region; after the first call it only returns the existing layer's
            // id.
            ObjectId visLayerId = EnsureVisLayer(db, tr);

            Hatch h = new Hatch();
            ownerSpace.AppendEntity(h);
            tr.AddNewlyCreatedDBObject(h, true);

            // 显式设置图层和颜色
            h.SetDatabaseDefaults();
            h.LayerId = visLayerId;

            Color resolvedColor;
            // The effective color is written back as an explicit value. ByLayer takes the layer's
            // own color, which is the light pink when the layer was just created. ByBlock, or a
            // layer name that is not found, falls back to ACI 7.
            if (h.Color.IsByLayer)
            {
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                if (lt.Has(h.Layer))
                {
                    ObjectId layerId = lt[h.Layer];
                    LayerTableRecord layerRec = (LayerTableRecord)tr.GetObject(layerId, OpenMode.ForRead);
                    resolvedColor = layerRec.Color;
                }
                else
                {
                    resolvedColor = Color.FromColorIndex(ColorMethod.ByAci, 7);
                }
            }
            else if (h.Color.IsByBlock)
            {
                resolvedColor = Color.FromColorIndex(ColorMethod.ByAci, 7);
            }
            else
            {
                resolvedColor = h.Color;
            }

            h.Color = resolvedColor;
            // Red goes into BackgroundColor, while the foreground color is the resolved value set
            // just above.
            h.BackgroundColor = Color.FromRgb(255, 0, 0);

            h.Transparency = new Transparency(150);
            // Associativity is set before any loop is appended, so the loops built from curve
            // ObjectIds below are tied to those curves.
            h.Associative = true;

            // 炸开面域，按闭合环拼接曲线作为填充边界
            h.SetHatchPattern(HatchPatternType.PreDefined, "SOLID"); h.Normal = r.Normal; h.Elevation = r.GeometricExtents.MinPoint.Z; var curves = new DBObjectCollection(); r.Explode(curves); 
            var curveIds = new List<ObjectId>(); 
            // Associative loops refer to curves by ObjectId, so each exploded curve is cloned into
            // the region's owner space first; the exploded curve itself is then disposed.
            foreach (Curve c in curves) { var cc = (Curve)c.Clone(); c.Dispose(); ownerSpace.AppendEntity(cc); tr.AddNewlyCreatedDBObject(cc, true); curveIds.Add(cc.ObjectId); }
            // Loops come back largest first, so the outer boundary is appended before any holes.
            var loops = JoinCurvesByLoop(tr, curveIds);
            foreach (var loop in loops) { h.AppendLoop(HatchLoopTypes.Default, loop); }
            // Computes the hatch geometry from the loops just appended.
            h.EvaluateHatch(true);

            return h.ObjectId;
        }

        // 按闭合环拼接曲线，确保每个环路独立形成环
        private List<ObjectIdCollection> JoinCurvesByLoop(Transaction tr, List<ObjectId> curveIds, double tol = 1e-6)
        {
            List<ObjectIdCollection> loops = new List<ObjectIdCollection>();
            // Loops are built by greedy chaining: take any remaining curve, then keep attaching a
            // curve whose start or end lies on the current open end, within the tolerance.
            HashSet<ObjectId> remaining = new HashSet<ObjectId>(curveIds);

            while (remaining.Count > 0)
            {
                // HashSet order is not defined, so the curve a loop starts from is arbitrary.
                ObjectId startId = remaining.First();
                remaining.Remove(startId);

                var loopIds = new ObjectIdCollection();
                loopIds.Add(startId);

                Curve startCurve = (Curve)tr.GetObject(startId, OpenMode.ForRead);
                Point3d currentEnd = startCurve.EndPoint;
                Point3d loopStart = startCurve.StartPoint;

                bool extended;
                do
                {
                    extended = false;
                    // A copy is iterated because matched ids are removed from the set during the
                    // scan.
                    foreach (ObjectId id in remaining.ToArray())
                    {
                        Curve c = (Curve)tr.GetObject(id, OpenMode.ForRead);
                        if (currentEnd.IsEqualTo(c.StartPoint, new Tolerance(tol, tol)))
                        {
                            loopIds.Add(id);
                            currentEnd = c.EndPoint;
                            remaining.Remove(id);
                            extended = true;
                        }
                        else if (currentEnd.IsEqualTo(c.EndPoint, new Tolerance(tol, tol)))
                        {
                            loopIds.Add(id);
                            currentEnd = c.StartPoint;
                            remaining.Remove(id);
                            extended = true;
                        }

                        // After each attached curve, the scan starts again from the new open end.
                        if (extended) break;
                    }

                    // The loop is closed once the open end is back at the loop's first point. If
                    // no curve attaches, the chain ends and is still added as a loop.
                    if (extended && currentEnd.IsEqualTo(loopStart, new Tolerance(tol, tol)))
                    {
                        break;
                    }

                } while (extended);

                loops.Add(loopIds);
            }

            // 按绝对面积降序排序，确保最大（外边界）环路排在第一位
            return loops.Select(l => new { Loop = l, AreaAbs = Math.Abs(SafeLoopArea(tr, l)) })
                .OrderByDescending(p => p.AreaAbs)
                .Select(p => p.Loop)
                .ToList();
        }

        private double SafeLoopArea(Transaction tr, ObjectIdCollection ids)
        {
            try
            {
                // The curves are cloned so the measuring region is built from objects outside the
                // database, not from the curves the hatch refers to.
                DBObjectCollection tmp = new DBObjectCollection();
                foreach (ObjectId id in ids)
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is Curve c)
                        tmp.Add(c.Clone() as DBObject);
                }
                DBObjectCollection regs = Region.CreateFromCurves(tmp);
                foreach (DBObject o in tmp) o.Dispose();
                // An empty result counts as zero area.
                if (regs.Count == 0) return 0;

                // Only the first region built is measured. It and any other region built are
                // disposed because they were never added to the database.
                for (int i = 1; i < regs.Count; i++) regs[i].Dispose();
                using (Region r = (Region)regs[0])
                {
                    // The using block disposes the measured region once its area has been read.
                    return r.Area;
                }
            }
            catch (AcException)
            {
                // Any AutoCAD error while building the region makes the loop count as zero area,
                // so sorting continues.
                return 0;
            }
        }

        // ---------------------------------------------------------
        // 辅助方法：确保可视化图层存在，不存在时创建
        // ---------------------------------------------------------
        private ObjectId EnsureVisLayer(Database db, Transaction tr)
        {
            // The layer table is opened for read and upgraded only when the layer has to be
            // created.
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (lt.Has(VisLayer)) return lt[VisLayer];
            lt.UpgradeOpen();
            // The new layer gets a light pink color, which ByLayer hatches resolve to in
            // CreateHighlightHatch.
            LayerTableRecord ltr = new LayerTableRecord { Name = VisLayer, Color = Color.FromRgb(255, 210, 210) };
            lt.Add(ltr);
            tr.AddNewlyCreatedDBObject(ltr, true);
            return ltr.ObjectId;
        }
    }
}
