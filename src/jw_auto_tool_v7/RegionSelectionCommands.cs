/*
 * Repeatedly prompts for hatches, follows each one's RegionLinker XData to its linked region and
 * grows a set of picked regions. The loop stops when the prompt returns anything but OK. Every
 * pick runs in its own transaction: it adds the region once, rehighlights the whole set, makes it
 * the implied selection, and reports the picked and total areas. Those areas are scaled by a
 * factor chosen from the drawing's INSUNITS. Highlighting is tracked by ObjectId so the last set
 * can be cleared in a final transaction after the loop.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace jw_auto_tool_v7
{
    public class RegionSelectionCommands
    {
        [CommandMethod("SELECTREGIONBYHATCH")]
        public void SelectRegionByHatch()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            List<ObjectId> selectedRegionIds = new List<ObjectId>();
            // Ids, not objects: a region is closed once its pick's transaction ends, so it is
            // reopened in a running transaction to unhighlight it.
            List<ObjectId> highlighted = new List<ObjectId>();

            // 获取单位换算因子
            double unitToM2;
            string unitLabel;
            // Metric units convert to square metres: a region of 2,500,000 in a millimetre drawing
            // shows as 2.50 m². Inches, feet and any other unit keep the drawing's own area under
            // a matching label.
            switch (db.Insunits)
            {
                case UnitsValue.Millimeters:
                    unitLabel = "m²";
                    unitToM2 = 0.000001;
                    break;
                case UnitsValue.Centimeters:
                    unitLabel = "m²";
                    unitToM2 = 0.0001;
                    break;
                case UnitsValue.Meters:
                    unitLabel = "m²";
                    unitToM2 = 1.0;
                    break;
                case UnitsValue.Inches:
                    unitLabel = "in²";
                    unitToM2 = 1.0;
                    break;
                case UnitsValue.Feet:
                    unitLabel = "ft²";
                    unitToM2 = 1.0;
                    break;
                default:
                    unitLabel = "单位²";
                    unitToM2 = 1.0;
                    break;
            }

            PromptEntityOptions peo = new PromptEntityOptions("\n选择填充 (连续点选，回车结束)：");
            peo.SetRejectMessage("\n只能选择填充对象！");
            peo.AddAllowedClass(typeof(Hatch), false);

            // Enter, Esc or any other non-OK status leaves the loop; each failure branch below
            // reports, commits its read-only transaction and waits for the next pick.
            while (true)
            {
                PromptEntityResult per = ed.GetEntity(peo);
                if (per.Status != PromptStatus.OK)
                    break;

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Hatch hatch = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Hatch;
                    if (hatch == null)
                    {
                        ed.WriteMessage("\n对象不是填充。");
                        tr.Commit();
                        continue;
                    }

                    ResultBuffer rb = hatch.GetXDataForApplication("RegionLinker");
                    if (rb == null)
                    {
                        ed.WriteMessage("\n该填充没有绑定 Region。");
                        tr.Commit();
                        continue;
                    }

                    // Takes the first 1005 (handle) entry, the code RegionHatchBinder writes the
                    // region handle with.
                    string handleStr = null;
                    foreach (TypedValue tv in rb.AsArray())
                        if (tv.TypeCode == 1005) { handleStr = tv.Value as string; break; }

                    if (string.IsNullOrEmpty(handleStr))
                    {
                        ed.WriteMessage("\n找不到 Region 句柄。");
                        tr.Commit();
                        continue;
                    }

                    ObjectId regionId = ObjectId.Null;
                    try
                    {
                        // Handle text is hexadecimal; a string that is not makes Convert.ToInt64
                        // throw, which the catch turns into a message.
                        Handle h = new Handle(Convert.ToInt64(handleStr, 16));
                        regionId = db.GetObjectId(false, h, 0);
                    }
                    catch
                    {
                        ed.WriteMessage("\nRegion 句柄解析失败。");
                        tr.Commit();
                        continue;
                    }

                    // A region deleted since binding is caught through IsErased before its id is
                    // used.
                    if (regionId.IsNull || !regionId.IsValid || regionId.IsErased)
                    {
                        ed.WriteMessage("\n对应面域已被删除。");
                        tr.Commit();
                        continue;
                    }

                    // A second hatch bound to the same region leaves the list unchanged, so that
                    // region's area is not counted twice in the total.
                    if (!selectedRegionIds.Contains(regionId))
                        selectedRegionIds.Add(regionId);

                    // 去掉旧高亮
                    foreach (ObjectId id in highlighted)
                        ((Entity)tr.GetObject(id, OpenMode.ForRead)).Unhighlight();
                    highlighted.Clear();

                    // 高亮所有选中的面域
                    foreach (ObjectId id in selectedRegionIds)
                    {
                        Autodesk.AutoCAD.DatabaseServices.Region rg = tr.GetObject(id, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Region;
                        if (rg != null)
                        {
                            rg.Highlight();
                            highlighted.Add(id);
                        }
                    }

                    // 设置选中集合 让 AutoCAD 现场带出夹点
                    ed.SetImpliedSelection(selectedRegionIds.ToArray());

                    // 计算当前面域 & 总面积
                    double currentArea = 0;
                    double totalArea = 0;

                    foreach (ObjectId id in selectedRegionIds)
                    {
                        Autodesk.AutoCAD.DatabaseServices.Region rg = tr.GetObject(id, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Region;
                        if (rg != null)
                        {
                            double area = rg.Area * unitToM2;
                            totalArea += area;

                            // currentArea is the just-picked region's area, found even when that
                            // region was already in the set.
                            if (id == regionId)
                                currentArea = area;
                        }
                    }

                    ed.WriteMessage($"\n已选中 {selectedRegionIds.Count} 个面域，" +
                                    $"当前面域 {currentArea:F2} {unitLabel}，" +
                                    $"总面积 {totalArea:F2} {unitLabel}");

                    tr.Commit();
                }

                // 回到循环开头继续点下一个填充
            }

            // 命令结束，取消所有高亮
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Clears the highlight left by the last pick, since leaving the loop skips the
                // per-pick unhighlight.
                foreach (ObjectId id in highlighted)
                    ((Entity)tr.GetObject(id, OpenMode.ForRead)).Unhighlight();
                tr.Commit();
            }

            ed.WriteMessage("\n命令结束，面域选择已完成。");
        }
    }
}
