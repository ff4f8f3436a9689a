/*
 * Copies selected curves onto a dedicated layer and stores each one's measured length, with an
 * optional user-given name, in extended data under a registered application name. Curves already
 * on that layer are not copied again; their extended data is rewritten in place. ExtractLine
 * checks a license, picks a unit label from the drawing's insertion units, makes sure the layer
 * exists, registers the application name inside its main transaction, and after commit refreshes a
 * panel through RegionCommands. ExtractLineQuery walks model space and counts the entities that
 * carry extended data for that application name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace RegionToolkit
{
    /// <summary>
    /// 提取曲线长度：选取曲线后，在提取图层上绘制其副本，并把长度（及名称）写入该副本的 XData。
    /// 已在提取图层上的对象则直接更新其 XData。
    /// </summary>
    public static class ExtractLineCommand
    {
        /// <summary>
        /// Application name that tags the extended data; entries can only be attached under a
        /// registered name, which is why EnsureRegAppRegistered runs before any copy gets its
        /// XData.
        /// </summary>
        private const string ExtractedRegApp = "EXTRACTED_LENGTH";
        /// <summary>
        /// Layer name that marks an entity as extracted; ExtractLine compares layer ids against
        /// this layer to choose between copying a curve and updating it.
        /// </summary>
        private const string ExtractedLayer = "EXTRACTED_LINE";

        /// <summary>
        /// Adds a record only when the table lacks the name, so repeated runs leave exactly one;
        /// the table is upgraded to write only on that path. From ExtractLine this transaction is
        /// nested inside the command's own transaction.
        /// </summary>
        private static void EnsureRegAppRegistered(Database db, string regAppName)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                RegAppTable rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
                if (!rat.Has(regAppName))
                {
                    rat.UpgradeOpen();
                    RegAppTableRecord ratr = new RegAppTableRecord { Name = regAppName };
                    rat.Add(ratr);
                    tr.AddNewlyCreatedDBObject(ratr, true);
                }
                // Commits on both paths; when nothing was added this only ends the transaction.
                tr.Commit();
            }
        }

        [CommandMethod("ExtractLine")]
        public static void ExtractLine()
        {
            // A failed check returns before any prompt, so the document is neither read nor
            // changed.
            if (!LicenseChecker.Has("Length"))
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog("该功能需要内测邀请号码。请关注公众号【示例工坊】获取内测邀请号码。");
                return;
            }
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor editor = doc.Editor;
            Database db = doc.Database;

            // ---------- 当前已知用户测量单位（mm 或 m） ----------
            string currentUnitName = "单位";          // 默认
            // Only millimetres and metres get a short label; every other insertion unit, unitless
            // included, keeps the generic label. The length itself is never converted.
            switch ((UnitsValue)db.Insunits)
            {
                case UnitsValue.Millimeters:
                    currentUnitName = "mm";
                    break;
                case UnitsValue.Meters:
                    currentUnitName = "m";
                    break;
                default:
                    currentUnitName = "单位";
                    break;
            }

            // 1. 选择对象（无论是否已提取）
            SelectionFilter filter = new SelectionFilter(new[]
            {
                new TypedValue((int)DxfCode.Start, "LINE,ARC,CIRCLE,LWPOLYLINE,ELLIPSE,SPLINE")
            });
            // DXF start names restrict picking to the listed entity types.
            PromptSelectionResult psr = editor.GetSelection(new PromptSelectionOptions
            {
                MessageForAdding = "\n选择要提取长度的曲线（可多选）："
            }, filter);

            // Cancelling or selecting nothing ends the command with the drawing unchanged.
            if (psr.Status != PromptStatus.OK)
                return;

            // 2. 获取名称（可为空）
            PromptResult pr = editor.GetString("\n请输入本次提取的名称（可为空，回车跳过）：");
            // Escape here cancels the whole command; a bare Enter still returns OK and becomes
            // null below.
            if (pr.Status != PromptStatus.OK) return;
            string extName = pr.StringResult?.Trim();
            // Whitespace-only input becomes null, which selects the XData layout without a string
            // entry.
            if (string.IsNullOrEmpty(extName)) extName = null;

            // 3. 确保提取用的临时图层存在
            ObjectId extractLayerId = EnsureExtractedLayer(db);

            // 收集新创建条目 (类型, 单位, 长度, 名称)
            var newEntries = new List<(string Type, string Unit, double Length, string Name)>();

            // The lock covers the model-space writes; the layer was already ensured in its own
            // transaction just before.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                int extractedCount = 0;

                EnsureRegAppRegistered(db, ExtractedRegApp);

                // Each selected id is handled on its own; ids that do not open as curves are
                // skipped and are not counted.
                foreach (ObjectId id in psr.Value.GetObjectIds())
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    Curve curve = ent as Curve;
                    if (curve == null)
                        continue;

                    // Being on the extraction layer is the only test for "already extracted";
                    // existing XData is not inspected.
                    bool alreadyExtracted = ent.LayerId == extractLayerId;
                    double length = 0.0;
                    try
                    {
                        // Length is the path distance from the start parameter to the end
                        // parameter. A curve that throws here is recorded with length 0, but it is
                        // still copied and counted.
                        length = curve.GetDistanceAtParameter(curve.EndParam)
                               - curve.GetDistanceAtParameter(curve.StartParam);
                    }
                    catch
                    {
                        length = 0.0;
                    }
                    // Prints the handle and the length to three decimals, in drawing units.
                    editor.WriteMessage($"\n对象 {ent.Handle} 长度：{length:F3}");

                    if (!alreadyExtracted)
                    {
                        // —— 未提取的对象：复制到提取图层并写入长度
                        Entity origClone = ent.Clone() as Entity;
                        // If the clone is not an Entity, the curve is skipped without being
                        // counted.
                        if (origClone != null)
                        {
                            origClone.LayerId = extractLayerId;
                            // Colour and lineweight are set directly on the copy, so they do not
                            // depend on the layer's ByLayer settings.
                            origClone.Color = Color.FromColorIndex(ColorMethod.ByAci, 1); // 红色
                            origClone.LineWeight = LineWeight.LineWeight050;

                            // There are two XData layouts. With a name, the string comes before
                            // the real; without one, only the real follows the application name.
                            // Readers must tell them apart by entry count or type.
                            if (!string.IsNullOrEmpty(extName))
                            {
                                origClone.XData = new ResultBuffer(
                                    new TypedValue((int)DxfCode.ExtendedDataRegAppName, ExtractedRegApp),
                                    new TypedValue((int)DxfCode.ExtendedDataAsciiString, extName),
                                    new TypedValue((int)DxfCode.ExtendedDataReal, length)
                                );
                            }
                            else
                            {
                                origClone.XData = new ResultBuffer(
                                    new TypedValue((int)DxfCode.ExtendedDataRegAppName, ExtractedRegApp),
                                    new TypedValue((int)DxfCode.ExtendedDataReal, length)
                                );
                            }

                            // The copy goes into model space; the original curve stays on its own
                            // layer, untouched.
                            btr.AppendEntity(origClone);
                            tr.AddNewlyCreatedDBObject(origClone, true);
                            // Records the managed class name (for example Line or Arc), the unit
                            // label, the length and the name, which may be null.
                            newEntries.Add((origClone.GetType().Name, currentUnitName, length, extName));
                            extractedCount++;
                        }
                    }
                    else
                    {
                        // —— 已在临时图层上的对象：原地更新名称
                        ent.UpgradeOpen();
                        // Assigning new data replaces this application's earlier entries, so a
                        // blank name removes a previously stored name.
                        if (!string.IsNullOrEmpty(extName))
                        {
                            ent.XData = new ResultBuffer(
                                new TypedValue((int)DxfCode.ExtendedDataRegAppName, ExtractedRegApp),
                                new TypedValue((int)DxfCode.ExtendedDataAsciiString, extName),
                                new TypedValue((int)DxfCode.ExtendedDataReal, length)
                            );
                        }
                        else
                        {
                            ent.XData = new ResultBuffer(
                                new TypedValue((int)DxfCode.ExtendedDataRegAppName, ExtractedRegApp),
                                new TypedValue((int)DxfCode.ExtendedDataReal, length)
                            );
                        }
                        // 记录已更新的条目
                        newEntries.Add((ent.GetType().Name, currentUnitName, length, extName));
                        // Updated objects count toward the same total as new copies.
                        extractedCount++;
                    }
                }

                // The reported total is copies plus in-place updates.
                tr.Commit();
                editor.WriteMessage($"\n共提取 {extractedCount} 条曲线长度。");
            }

            // 刷新面板
            try
            {
                // The refresh runs after commit so the panel sees the new data. Without a panel,
                // EnsurePanelVisible is asked to show one. Failures only go to debug output, so
                // the finished extraction is kept.
                var panel = RegionCommands.GetCurrentPanel();
                if (panel != null)
                {
                    panel.RefreshData();
                }
                else
                {
                    RegionCommands.EnsurePanelVisible();
                }
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine($"[ExtractLine] 刷新面板失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Read-only count of the entities tagged by ExtractLine.
        /// </summary>
        [CommandMethod("ExtractLineQuery")]
        public static void ExtractLineQuery()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor editor = doc.Editor;
            Database db = doc.Database;

            int count = 0;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

                // Scans every model-space entity, not just the extraction layer, so any entity
                // with XData for the application name is counted wherever it sits.
                foreach (ObjectId id in btr)
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null)
                        continue;

                    // Null means the entity has no data for this application.
                    ResultBuffer rb = ent.GetXDataForApplication(ExtractedRegApp);
                    if (rb == null)
                        continue;

                    count++;
                    editor.WriteMessage($"\n已提取对象：{ent.Handle}");
                }

                // Nothing was written; committing simply ends the transaction.
                tr.Commit();
            }

            editor.WriteMessage($"\n共找到 {count} 条已提取的线段。");
        }

        // 提取用的临时图层（红色、0.5mm）
        private static ObjectId EnsureExtractedLayer(Database db)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);

                // The layer is created red (ACI 1) with a 0.50 mm lineweight, matching what
                // ExtractLine sets on each copy.
                if (!lt.Has(ExtractedLayer))
                {
                    lt.UpgradeOpen();
                    LayerTableRecord ltr = new LayerTableRecord
                    {
                        Name = ExtractedLayer,
                        Color = Color.FromColorIndex(ColorMethod.ByAci, 1), // 红色
                        LineWeight = LineWeight.LineWeight050,
                    };
                    lt.Add(ltr);
                    tr.AddNewlyCreatedDBObject(ltr, true);
                    // The new record is committed before its id is returned, so the id refers to a
                    // stored layer.
                    tr.Commit();
                    return ltr.ObjectId;
                }

                // On this path the transaction is disposed without commit; it only read, so
                // nothing is lost.
                return lt[ExtractedLayer];
            }
        }
    }
}
