/*
 * Turns selected centerlines into closed band regions of one fixed width, and adds commands that
 * read or rename the data stored on those regions. TL_BAND handles each selected curve in its own
 * transaction. It offsets the curve by half the width to each side, closes the two offsets with
 * end lines and builds a region, falling back to the validator and repair helpers when that
 * throws. It then adds a semi-transparent solid hatch bound to the region and writes a TLM XData
 * record. The registered application and the layer are created in separate committed transactions
 * before the loop, so aborting a curve never rolls them back. The record holds the BAND tag, the
 * name, the full width, the source curve handle, the region handle and the area, and TL_DEBUG_BAND
 * and TL_UPDATE_BAND_NAME treat the second ASCII string as the name.
 */
using System;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;

namespace RegionToolkit
{
    /// <summary>
    /// Holds only command methods and static helpers and keeps no instance state, so each command
    /// fetches the active document, editor and database itself.
    /// </summary>
    public class BandCommands
    {
        /// <summary>
        /// Prompts once for curves, width and name, then applies that width and name to every
        /// selected curve; results are counted per curve, so one bad curve does not stop the rest
        /// of the batch.
        /// </summary>
        [CommandMethod("TL_BAND")]
        public void CreateBandArea()
        {

            // 获取文档和编辑器对象
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // The printed steps follow the prompt order below: selection first, then width, then
            // name.
            ed.WriteMessage("\n=== 线转面操作步骤 ===");
            ed.WriteMessage("\n第一步：选择线段");
            ed.WriteMessage("\n第二步：输入宽度(mm)");
            ed.WriteMessage("\n第三步：输入名称");
            ed.WriteMessage("\n========================");
            ed.WriteMessage("\n注意：暂不支持闭合多段线、圆等面积提取，若要提取面积请选择提面积功能");


            // 创建选择选项


            PromptSelectionOptions pso = new PromptSelectionOptions();
            pso.MessageForAdding = "\n选择中心线(直线/多段线/样条)，可多选：";
            pso.MessageForRemoval = "\n移除中心线：";
            // With duplicates refused, picking the same curve twice does not make two bands from
            // it in one run.
            pso.AllowDuplicates = false;
            pso.SingleOnly = false;
            pso.SinglePickInSpace = false;
            PromptSelectionResult psr = ed.GetSelection(pso);
            // Cancelling the selection ends the command before any table, layer or entity is
            // touched.
            if (psr.Status != PromptStatus.OK) return;
            ObjectId[] selectedCurveIds = psr.Value.GetObjectIds();

            if (selectedCurveIds.Length == 0)
            {
                ed.WriteMessage("\n未选择任何曲线。");
                return;
            }


            ed.WriteMessage("\n已选择 {0} 条曲线，将使用相同的名称和宽度。", selectedCurveIds.Length);

            // 输入带宽 W
            PromptDoubleOptions pdo = new PromptDoubleOptions("\n输入带宽 W：");
            // Refusing negative and zero input keeps the half width strictly positive, so the two
            // offset calls below use opposite signs and give one curve on each side.
            pdo.AllowNegative = false;
            pdo.AllowZero = false;
            PromptDoubleResult pdr = ed.GetDouble(pdo);
            if (pdr.Status != PromptStatus.OK) return;
            double wFull = pdr.Value;   // 用户输入的总宽（两侧各取半）
            // For an input of 2000 each offset is 1000, giving a band 2000 wide; the XData stores
            // wFull, not this half width.
            double off = wFull * 0.5;   // 半宽

            // 输入带状面积名称
            PromptStringOptions nameOpts = new PromptStringOptions("\n输入带状面积名称：");
            nameOpts.AllowSpaces = true;
            // The default is offered at the prompt, and the same text replaces an empty answer
            // below.
            nameOpts.DefaultValue = "带状面积";

            PromptResult nameRes = ed.GetString(nameOpts);
            if (nameRes.Status != PromptStatus.OK) return;

            // An empty reply falls back to the default, so the name written to XData is never
            // empty.
            string areaName = string.IsNullOrEmpty(nameRes.StringResult) ? "带状面积" : nameRes.StringResult;

            // 确保注册应用程序存在
            using (Transaction regAppTr = db.TransactionManager.StartTransaction())
            {
                // AutoCAD rejects XData under an application name that is not registered, so TLM
                // must exist before any region gets its record; committing it here keeps it even
                // if every curve is aborted later.
                EnsureRegApp(regAppTr, db, "TLM");
                regAppTr.Commit();
            }

            // 确保图层存在
            using (Transaction layerTr = db.TransactionManager.StartTransaction())
            {
                // The hatch is put on this layer by name, so the layer has to exist first; like
                // the regapp it is committed on its own.
                EnsureLayer(layerTr, db, "QTO-CONSTRUCT-VIS");
                layerTr.Commit();
            }

            // 批量处理所有选中的曲线
            int successCount = 0;
            int totalCount = selectedCurveIds.Length;

            for (int i = 0; i < selectedCurveIds.Length; i++)
            {
                ObjectId curveId = selectedCurveIds[i];

                // Each curve has its own transaction: every failure path aborts it and continues,
                // so only bands that finished every step reach the drawing.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        // 读取曲线实体
                        Curve origCurve = tr.GetObject(curveId, OpenMode.ForRead) as Curve;
                        if (origCurve == null)
                        {
                            ed.WriteMessage("\n第 {0} 条曲线：选择对象不是曲线。", i + 1);
                            tr.Abort();
                            continue;
                        }

                        // IsPlanar2D only asks the curve whether it is planar; a curve that throws
                        // on that query counts as non-planar and is skipped.
                        if (!IsPlanar2D(origCurve))
                        {
                            ed.WriteMessage("\n第 {0} 条曲线：该曲线非WCS平面，无法生成带状面域。", i + 1);
                            tr.Abort();
                            continue;
                        }

                        // === 大坐标检测和转换 ===
                        bool isLargeCoordinate = IsLargeCoordinateGeometry(origCurve);
                        // Both matrices stay identity unless the curve is flagged as
                        // large-coordinate; the repair paths below apply transformBack without
                        // checking, which is then a no-op.
                        Matrix3d transformToOrigin = Matrix3d.Identity;
                        Matrix3d transformBack = Matrix3d.Identity;
                        Curve workingCurve = origCurve;

                        // For large coordinates the offsets and the region are built on a copy
                        // moved near the origin, and the original entity is never moved.
                        if (isLargeCoordinate)
                        {
                            ed.WriteMessage("\n第 {0} 条曲线：检测到大坐标，转换到精确计算空间...", i + 1);

                            // 计算几何中心点
                            Point3d geometricCenter = CalculateGeometryCenter(origCurve);

                            // 创建变换矩阵
                            transformToOrigin = Matrix3d.Displacement(-geometricCenter.GetAsVector());
                            // Worked example: a center of (2000050, 3000025, 0) moves the clone by
                            // (-2000050, -3000025, 0), and the finished region is moved by the
                            // opposite vector so it lands where the curve was.
                            transformBack = Matrix3d.Displacement(geometricCenter.GetAsVector());

                            // 克隆并转换曲线
                            workingCurve = (Curve)origCurve.Clone();
                            // The clone is not added to the database, so it is disposed by hand
                            // after a successful build.
                            workingCurve.TransformBy(transformToOrigin);
                        }

                        // 基于转换后的曲线进行偏移计算
                        DBObjectCollection offsetA = null;
                        DBObjectCollection offsetB = null;

                        try
                        {
                            // Opposite signs put one offset on each side of the curve; AutoCAD
                            // throws when an offset cannot be formed, which the catch below
                            // reports as a tight bend or self-intersection.
                            offsetA = workingCurve.GetOffsetCurves(off);
                            offsetB = workingCurve.GetOffsetCurves(-off);
                        }
                        catch
                        {
                            ed.WriteMessage("\n第 {0} 条曲线：偏移失败，可能存在半径 < W/2 的急弯或自交。", i + 1);
                            tr.Abort();
                            continue;
                        }

                        // An empty offset result without an exception is handled separately and
                        // suggests a smaller width.
                        if (offsetA == null || offsetB == null || offsetA.Count == 0 || offsetB.Count == 0)
                        {
                            ed.WriteMessage("\n第 {0} 条曲线：偏移结果为空，请检查几何或减小宽度。", i + 1);
                            tr.Abort();
                            continue;
                        }

                        // 取第一条偏移结果
                        Curve ca = (Curve)offsetA[0];
                        // Only the first piece of each offset is used; if an offset breaks into
                        // several curves, the band is built from those first pieces alone.
                        Curve cb = (Curve)offsetB[0];
                        // 基于转换后的坐标计算首尾连接的端点线
                        Point3d a0, a1, b0, b1;
                        GetEndpoints(ca, out a0, out a1);
                        GetEndpoints(cb, out b0, out b1);

                        // 根据距离判断连接方式
                        bool sameDirection = a0.DistanceTo(b0) <= a0.DistanceTo(b1);

                        Line endLine1 = sameDirection
                          ? new Line(a0, b0)   // A起点 ↔ B起点
                          : new Line(a0, b1);   // A起点 ↔ B终点

                        Line endLine2 = sameDirection
                          ? new Line(a1, b1)   // A终点 ↔ B终点
                          : new Line(a1, b0);   // A终点 ↔ B起点

                        // 组成封闭回路
                        DBObjectCollection loop = new DBObjectCollection();
                        // The four pieces form the loop handed to Region.CreateFromCurves; they
                        // only need to meet end to end, and their order here is not the drawing
                        // order.
                        loop.Add(ca);
                        loop.Add(cb);
                        loop.Add(endLine1);
                        loop.Add(endLine2);

                        // Validation uses the working (shifted) curve and the full width; a failed
                        // result is only reported and never stops the region from being built.
                        BandGeometryValidationResult validation =
                            BandGeometryValidator.ValidateOffsetCurves(ca, cb, workingCurve, wFull);

                        if (!validation.IsValid)
                        {
                            ed.WriteMessage("\n第 {0} 条曲线：几何验证失败 - {1}", i + 1, validation.ToString());
                            // 可以选择警告用户或尝试修复，但不阻止处理
                        }

                        // 基于转换后的几何创建面域
                        DBObjectCollection regions = null;
                        try
                        {
            
                            // A throw here goes to the diagnosis and repair path; a non-throwing
                            // empty result skips repair and is caught by the empty check further
                            // down.
                            regions = Region.CreateFromCurves(loop);

                            // 如果进行了坐标转换，将创建的面域转换回原始位置
                            if (isLargeCoordinate && regions != null && regions.Count > 0)
                            {
                                foreach (Region loopRegion in regions)
                                {
                                    loopRegion.TransformBy(transformBack);
                                }
                                ed.WriteMessage("\n第 {0} 条曲线：坐标转换完成，面域已转换到原始位置。", i + 1);
                            }
                        }
                        catch
                        {
                            // The diagnosis only feeds the message; the repair that follows is
                            // built from the original four pieces, not from the diagnosis.
                            BandGeometryDiagnosis diagnosis =
                                BandGeometryValidator.DiagnoseRegionCreationFailure(loop);

                            ed.WriteMessage("\n第 {0} 条曲线：面域生成失败，诊断结果：{1}", i + 1, diagnosis.ToString());
                            ed.WriteMessage("\n尝试修复几何问题...");

                            // 尝试几何修复
                            var fixedLoop = BandGeometryValidator.TryFixGeometry(ca, cb, endLine1, endLine2);
                            try
                            {
                                // The repaired loop is still in shifted coordinates, so any region
                                // it yields gets transformBack, which is identity for normal
                                // coordinates.
                                regions = Region.CreateFromCurves(fixedLoop);
                                if (regions != null && regions.Count > 0)
                                {
                                    // 修复后的回路仍在转换后的坐标中，面域同样转换回原始位置
                                    foreach (Region loopRegion in regions)
                                    {
                                        loopRegion.TransformBy(transformBack);
                                    }
                                    ed.WriteMessage("\n几何修复成功，面域创建成功！");
                                }
                                else
                                {
                                    // === 扩展修复策略：尝试力度更高的方案 ===
                                    RepairResult multiFix = BandGeometryRepair.TryMultipleRepairStrategies(ca, cb, endLine1, endLine2);
                                    // The multi-strategy repair is reached only when the first
                                    // repaired loop returns no region without throwing; a throw at
                                    // that point, or inside the strategies, drops into the outer
                                    // catch and gives up on this curve.
                                    if (multiFix.Success)
                                    {
                                        try
                                        {
                                            regions = Region.CreateFromCurves(multiFix.FixedLoop);
                                            if (regions != null && regions.Count > 0)
                                            {
                                                foreach (Region loopRegion in regions)
                                                {
                                                    loopRegion.TransformBy(transformBack);
                                                }
                                                ed.WriteMessage("\n采用策略[{0}]修复成功。", multiFix.SuccessfulStrategy);
                                            }
                                            else
                                            {
                                                ed.WriteMessage("\n几何修复后仍无法创建面域。");
                                                tr.Abort();
                                                continue;
                                            }
                                        }
                                        catch
                                        {
                                            ed.WriteMessage("\n几何修复后仍无法创建面域。");
                                            tr.Abort();
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        ed.WriteMessage("\n几何修复后仍无法创建面域。");
                                        tr.Abort();
                                        continue;
                                    }
                                }
                            }
                            catch
                            {
                                ed.WriteMessage("\n几何修复后仍无法创建面域。");
                                tr.Abort();
                                continue;
                            }
                        }

                        // Reached mainly when the first CreateFromCurves returned nothing without
                        // throwing, since every repair path that fails has already aborted and
                        // continued.
                        if (regions == null || regions.Count == 0)
                        {
                            ed.WriteMessage("\n第 {0} 条曲线：未能创建面域，请检查几何。", i + 1);
                            tr.Abort();
                            continue;
                        }

                        // 处理成功创建的面域
                        BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                        // Entities go into whichever space is current, model or a paper layout, so
                        // the band is placed where the user is working.
                        BlockTableRecord btr = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                        // Only the first region is kept; any further regions from the same loop
                        // are disposed below.
                        Region region = (Region)regions[0];

                        // 先添加面域
                        btr.AppendEntity(region);
                        // The region has to be in the database first: the hatch loop refers to its
                        // ObjectId, and the XData stores its handle.
                        tr.AddNewlyCreatedDBObject(region, true);

                        // 计算面积
                        double area = region.Area;

                        // 创建带状面积的填充
                        Hatch bandHatch = CreateBandHatch(region, tr, db);
                        // A null hatch means CreateBandHatch swallowed an error; the region is
                        // still kept and gets its XData, but no binding is made.
                        if (bandHatch != null)
                        {
                            btr.AppendEntity(bandHatch);
                            tr.AddNewlyCreatedDBObject(bandHatch, true);

                            // === 建立双向绑定关系 ===
                            RegionHatchBinder.BindRegionToHatch(db, tr, bandHatch, region);
                        }

                        // 写入TLM格式XData到面域
                        ResultBuffer xdata = new ResultBuffer(
                            new TypedValue((int)DxfCode.ExtendedDataRegAppName, "TLM"),
                            new TypedValue((int)DxfCode.ExtendedDataAsciiString, "BAND"),
                            new TypedValue((int)DxfCode.ExtendedDataAsciiString, areaName),
                            new TypedValue((int)DxfCode.ExtendedDataReal, wFull),
                            new TypedValue((int)DxfCode.ExtendedDataHandle, curveId.Handle.ToString()),
                            new TypedValue((int)DxfCode.ExtendedDataHandle, region.Handle.ToString()),
                            new TypedValue((int)DxfCode.ExtendedDataReal, area));

                        // Assigned after appending, so region.Handle holds the region's own
                        // database handle and the area has already been read.
                        region.XData = xdata;

                        // 偏移线、封闭线、克隆的中心线和多余的面域都未加入数据库，用完释放
                        foreach (DBObject piece in loop) piece.Dispose();
                        // The reference test separates the clone made for large coordinates from
                        // the original, which the transaction owns and must not be disposed here.
                        if (workingCurve != origCurve) workingCurve.Dispose();
                        for (int k = 1; k < regions.Count; k++) regions[k].Dispose();

                        ed.WriteMessage("\n第 {0} 条曲线：带状面积 = {1:F3}，名称：{2}", i + 1, area, areaName);
                        // The success count goes up only after the commit, so the summary counts
                        // curves whose changes were kept.
                        tr.Commit();
                        successCount++;
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception ex)
                    {
                        // Only AutoCAD runtime exceptions are caught here; the message carries the
                        // curve's position in the selection.
                        ed.WriteMessage("\n第 {0} 条曲线：处理失败 - {1}", i + 1, ex.Message);
                        tr.Abort();
                    }
                }
            }

            // 显示批量操作结果
            ed.WriteMessage("\n\n批量处理完成：成功 {0}/{1} 条曲线", successCount, totalCount);
            // The failure count is the difference between selected and committed curves, so
            // skipped non-curves and non-planar curves count as failures.
            if (successCount < totalCount)
            {
                ed.WriteMessage("\n有 {0} 条曲线处理失败，请检查上述错误信息。", totalCount - successCount);
            }
        }

        // ---------- 小工具方法 ----------

        // 检查是否为平面曲线
        private static bool IsPlanar2D(Curve c)
        {
            try
            {
                // Any exception from the planarity query is turned into false, so callers simply
                // skip the curve.
                return c.IsPlanar;
            }
            catch
            {
                return false;
            }
        }

        // 获取端点
        private static void GetEndpoints(Curve c, out Point3d sp, out Point3d ep)
        {
            // Start and end points are read straight from the curve, so a closed curve returns the
            // same point twice.
            sp = c.StartPoint;
            ep = c.EndPoint;

        }

        // 确保注册应用程序存在
        private static void EnsureRegApp(Transaction tr, Database db, string appName)
        {
            // The table is opened for read and upgraded only when the name is missing, so repeated
            // runs do not reopen it for write.
            RegAppTable regAppTable = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (!regAppTable.Has(appName))
            {
                regAppTable.UpgradeOpen();
                RegAppTableRecord regApp = new RegAppTableRecord();
                regApp.Name = appName;
                regAppTable.Add(regApp);
                tr.AddNewlyCreatedDBObject(regApp, true);
            }
        }

        // 确保图层存在
        private static void EnsureLayer(Transaction tr, Database db, string layerName)
        {
            // Red is set only when the layer is created; an existing layer keeps its own color,
            // which changes the hatch color chosen below.
            LayerTable layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!layerTable.Has(layerName))
            {
                layerTable.UpgradeOpen();
                LayerTableRecord layer = new LayerTableRecord();
                layer.Name = layerName;
                layer.Color = Color.FromColorIndex(ColorMethod.ByAci, 1); // 红色
                                                                          
                layerTable.Add(layer);
                tr.AddNewlyCreatedDBObject(layer, true);

            }
        }

        // 创建带状面积的填充
        private static Hatch CreateBandHatch(Region region, Transaction tr, Database db)
        {
            // Builds the hatch but does not add it to the database; the caller appends it and
            // makes the binding, and any exception yields null.
            try
            {
                // 创建填充对象
                Hatch hatch = new Hatch();
                // Database defaults are set first so the explicit layer, pattern, color and
                // transparency assigned afterwards take precedence.
                hatch.SetDatabaseDefaults(db);
                
                // 设置图层为QTO-CONSTRUCT-VIS
                hatch.Layer = "QTO-CONSTRUCT-VIS";
                

                // 获取Region的边界并添加到Hatch
                hatch.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection(new ObjectId[] { region.ObjectId }));

                // 设置填充图案和属性
                hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                // 获取关联Region的图层颜色
                LayerTable layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                // The layer color picks the hatch color: a ByLayer layer color is copied as it is,
                // any other goes through GetLightColor, and the hatch is cyan (4) only if the
                // layer is missing.
                if (layerTable.Has("QTO-CONSTRUCT-VIS"))
                {
                    LayerTableRecord regionLayer = (LayerTableRecord)tr.GetObject(
                        layerTable["QTO-CONSTRUCT-VIS"], OpenMode.ForRead);

                    // 使用图层颜色，如果是ByLayer则使用原图层颜色，否则使用更浅的颜色
                    if (regionLayer.Color.IsByLayer)
                    {
                        // Copies the layer's own Color value when it reports ByLayer.
                        hatch.Color = regionLayer.Color;
                    }
                    else
                    {
                        // 创建图层颜色的浅色版本
                        hatch.Color = GetLightColor(regionLayer.Color);
                    }
                }
                else
                {
                    // 默认使用青色
                    hatch.Color = Color.FromColorIndex(ColorMethod.ByAci, 4);
                }
                // 设置透明度为50%
                hatch.Transparency = new Transparency(128);

                // The alpha of 128 out of 255 makes the fill about half transparent, so the region
                // outline stays visible under it.
                return hatch;
            }
            catch
            {
                // 如果创建Hatch失败，返回null，不影响原有的Region功能
                return null;
            }
        }

        /// <summary>
        /// 检测几何对象是否存在大坐标问题（坐标绝对值 > 10^6）
        /// </summary>
        /// <param name="curve">要检测的曲线对象</param>
        /// <returns>true表示存在大坐标问题，false表示正常范围</returns>
        private static bool IsLargeCoordinateGeometry(Curve curve)
        {
            // Only the endpoints' X and Y are compared with the shared threshold: Z is ignored,
            // and a curve whose ends are near the origin is not flagged even if its middle runs
            // far away.
            try
            {
                // 获取起点和终点坐标进行快速检测
                Point3d startPoint = curve.StartPoint;
                Point3d endPoint = curve.EndPoint;

                // 检查任一坐标的绝对值是否超过 10^6
                return Math.Abs(startPoint.X) > LargeCoordinateGeometryFixer.LARGE_COORDINATE_THRESHOLD ||
                       Math.Abs(startPoint.Y) > LargeCoordinateGeometryFixer.LARGE_COORDINATE_THRESHOLD ||
                       Math.Abs(endPoint.X) > LargeCoordinateGeometryFixer.LARGE_COORDINATE_THRESHOLD ||
                       Math.Abs(endPoint.Y) > LargeCoordinateGeometryFixer.LARGE_COORDINATE_THRESHOLD;
            }
            catch
            {
                // A failed check reports false, so the curve is processed at its original
                // coordinates.
                return false; // 检测失败时保守处理
            }
        }

        /// <summary>
        /// 计算几何对象的几何中心点，用于坐标转换
        /// </summary>
        /// <param name="curve">要计算中心点的曲线对象</param>
        /// <returns>几何对象的中心点坐标</returns>
        private static Point3d CalculateGeometryCenter(Curve curve)
        {
            try
            {
                // The center is the midpoint of the bounding box. Example: extents from (2000000,
                // 3000000) to (2000100, 3000050) give (2000050, 3000025).
                Extents3d extents = curve.GeometricExtents;
                double centerX = (extents.MinPoint.X + extents.MaxPoint.X) / 2.0;
                double centerY = (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0;
                double centerZ = (extents.MinPoint.Z + extents.MaxPoint.Z) / 2.0;

                return new Point3d(centerX, centerY, centerZ);
            }
            catch
            {
                // Returning the origin makes both displacements zero vectors, so the work then
                // happens in place.
                return Point3d.Origin; // 计算失败时返回原点
            }
        }

        /// <summary>
        /// 获取更浅的颜色版本
        /// </summary>
        /// <param name="originalColor">原始颜色</param>
        /// <returns>浅色版本</returns>
        private static Color GetLightColor(Color originalColor)
        {
            // Maps ACI 1 to 7 to that index plus three, so 1 gives 4 and 7 gives 10; every other
            // index, ByLayer, ByBlock and any error give cyan (4). The layer's default red
            // therefore gives a cyan hatch.
            try
            {
                // 如果是ByLayer或ByBlock，返回默认颜色
                if (originalColor.IsByLayer || originalColor.IsByBlock)
                {
                    return Color.FromColorIndex(ColorMethod.ByAci, 4);
                }

                // 根据原始色索引返回对应的颜色
                switch (originalColor.ColorIndex)
                {
                    case 1: return Color.FromColorIndex(ColorMethod.ByAci, 4);  // 红色
                    case 2: return Color.FromColorIndex(ColorMethod.ByAci, 5);  // 黄色
                    case 3: return Color.FromColorIndex(ColorMethod.ByAci, 6);  // 绿色
                    case 4: return Color.FromColorIndex(ColorMethod.ByAci, 7);  // 青色
                    case 5: return Color.FromColorIndex(ColorMethod.ByAci, 8);  // 蓝色
                    case 6: return Color.FromColorIndex(ColorMethod.ByAci, 9);  // 洋红
                    case 7: return Color.FromColorIndex(ColorMethod.ByAci, 10); // 白色
                    default: return Color.FromColorIndex(ColorMethod.ByAci, 4); // 其他颜色
                }
            }
            catch
            {
                return Color.FromColorIndex(ColorMethod.ByAci, 4); // 出错时返回默认颜色
            }
        }

        // ========== 调试和测试命令 ==========

        /// <summary>
        /// 调试带状面积XData：TL_DEBUG_BAND
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("TL_DEBUG_BAND")]
        public void DebugBandData()
        {
            // Dumps the TLM XData of one picked region entry by entry, then tries the structured
            // extraction so both views can be compared.
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // 选择带状面积面域
            PromptEntityOptions opts = new PromptEntityOptions("\n选择一个带状面积面域：");
            opts.SetRejectMessage("\n只支持面域对象。");
            // With exactMatch false the pick filter also accepts classes derived from Region.
            opts.AddAllowedClass(typeof(Region), false);

            PromptEntityResult result = ed.GetEntity(opts);
            if (result.Status != PromptStatus.OK) return;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    Entity entity = tr.GetObject(result.ObjectId, OpenMode.ForRead) as Entity;
                    if (entity == null)
                    {
                        ed.WriteMessage("\n选择对象不是面域。");
                        // Returning here leaves the transaction uncommitted, which discards
                        // nothing because this command only reads.
                        return;
                    }

                    ed.WriteMessage("\n=== 调试带状面积XData ===");

                    // 检查是否为带状面积
                    bool isBand = BandDataExtractor.IsBandRegion(entity);
                    // IsBandRegion is reported but does not stop the dump; the raw XData is shown
                    // whether or not it says true.
                    ed.WriteMessage("\n是否为带状面积: {0}", isBand);

                    // 获取原始XData
                    ResultBuffer xdata = entity.GetXDataForApplication("TLM");
                    // Only the TLM record is read, so data stored by other applications on the
                    // same entity is not shown.
                    if (xdata == null)
                    {
                        ed.WriteMessage("\n没有找到TLM应用的XData");
                        return;
                    }

                    ed.WriteMessage("\n=== XData内容 ===");
                    int index = 0;
                    int stringIndex = 0;
                    // Strings are numbered separately from all entries, so the BAND tag shows as
                    // string 1 and the name as string 2, the same counting TL_UPDATE_BAND_NAME
                    // uses.
                    foreach (TypedValue tv in xdata)
                    {
                        ed.WriteMessage("\n[{0}] TypeCode: {1}, Value: {2}",
                            index, tv.TypeCode, tv.Value?.ToString() ?? "null");

                        // 字符串编号（用于BAND数据）
                        if (tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                        {
                            stringIndex++;
                            ed.WriteMessage("    -> 第{0}个字符串", stringIndex);
                        }
                        index++;
                    }

                    // 尝试提取数据
                    BandDataExtractor.BandData bandData = BandDataExtractor.ExtractBandData(entity, tr, db);
                    // A null result from ExtractBandData is reported instead of dereferenced.
                    if (bandData != null)
                    {
                        ed.WriteMessage("\n=== 提取的带状面积数据 ===");
                        ed.WriteMessage("\n名称: {0}", bandData.Name);
                        ed.WriteMessage("\n宽度: {0}", bandData.Width);
                        ed.WriteMessage("\n面积: {0}", bandData.Area);
                        ed.WriteMessage("\n面域ID: {0}", bandData.RegionId);
                        ed.WriteMessage("\n基础曲线ID: {0}", bandData.BaseCurveId);
                    }
                    else
                    {
                        ed.WriteMessage("\n无法提取带状面积数据");
                    }

                    // Committing a read-only transaction changes nothing and just ends it.
                    tr.Commit();
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\n调试过程中出错: {0}", ex.Message);
                    tr.Abort();
                }
            }
        }

        /// <summary>
        /// 测试带状面积数据提取：TL_BAND_TEST
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("TL_BAND_TEST")]
        public void TestBandDataExtraction()
        {
            // Shorter check than TL_DEBUG_BAND: it prints only the extracted fields, with width to
            // two decimals and area to three.
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // 选择面域
            PromptEntityOptions opts = new PromptEntityOptions("\n选择要测试的带状面积面域：");
            opts.SetRejectMessage("\n只支持面域对象。");
            opts.AddAllowedClass(typeof(Region), false);

            PromptEntityResult result = ed.GetEntity(opts);
            if (result.Status != PromptStatus.OK) return;

            // 提取带状面积数据
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Entity entity = tr.GetObject(result.ObjectId, OpenMode.ForRead) as Entity;
                if (entity == null)
                {
                    ed.WriteMessage("\n选择对象不是面域。");
                    return;
                }

                // ExtractBandData returning null is taken to mean the region is not a band.
                BandDataExtractor.BandData bandData = BandDataExtractor.ExtractBandData(entity, tr, db);
                if (bandData != null)
                {
                    ed.WriteMessage("\n带状面积数据：");
                    ed.WriteMessage("\n  名称：{0}", bandData.Name);
                    ed.WriteMessage("\n  宽度：{0:F2}", bandData.Width);
                    ed.WriteMessage("\n  面积：{0:F3}", bandData.Area);
                    ed.WriteMessage("\n  单位：{0}", bandData.Unit);
                }
                else
                {
                    ed.WriteMessage("\n该面域不是带状面积。");
                }

                // Nothing was opened for write, so the commit only closes the transaction.
                tr.Commit();
            }
        }

        /// <summary>
        /// Takes no prompts: the target region and new name come from BandNameUpdateHelper, and
        /// either being null or empty stops the command.
        /// </summary>
        [CommandMethod("TL_UPDATE_BAND_NAME")]
        public void UpdateBandAreaName()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;
            try
            {
                var regionId = BandNameUpdateHelper.RegionId;
                var newName = BandNameUpdateHelper.NewName;

                if (regionId.IsNull || string.IsNullOrEmpty(newName))
                {
                    ed.WriteMessage("\n更新带状面积名称：参数无效");
                    return;
                }

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        // Opened for write up front because the XData is replaced in this same
                        // transaction.
                        var entity = tr.GetObject(regionId, OpenMode.ForWrite) as Entity;
                        if (entity == null)
                        {
                            ed.WriteMessage("\n更新带状面积名称：无法获取对象");
                            // Returning inside the using block disposes the transaction
                            // uncommitted, which aborts it.
                            return;
                        }

                        var xdata = entity.GetXDataForApplication("TLM");
                        if (xdata == null)
                        {
                            ed.WriteMessage("\n更新带状面积名称：缺少XData");
                            return;
                        }

                        // 重建XData数组，只替换第二个字符串（名称）
                        var xList = new System.Collections.Generic.List<TypedValue>();
                        // Without a second ASCII string nothing is replaced and the transaction is
                        // aborted, so a record lacking a name field is left unchanged.
                        bool updated = false;
                        // Counts only ASCII-string entries; reals and handles do not advance it,
                        // so the name is found by string order, not by position in the buffer.
                        int stringIndex = 0; // 跟踪字符串出现次数

                        // Every entry is copied in its original order and only the name is
                        // swapped, so width, handles and area stay where readers expect them.
                        foreach (TypedValue tv in xdata)
                        {
                            if (tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                            {
                                // With the TL_BAND layout, string 1 is the BAND tag and string 2
                                // is the name; later strings are copied unchanged.
                                stringIndex++;

                                // 第一个字符串是类型(BAND)，第二个是名称
                                if (stringIndex == 1) // 类型标识
                                {
                                    xList.Add(tv);
                                }
                                else if (stringIndex == 2) // 面域名称
                                {
                                    // 这是名称字段，替换它
                                    xList.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, newName));
                                    // The new name replaces the second string at the same spot in
                                    // the buffer.
                                    updated = true;
                                }
                                else
                                {
                                    xList.Add(tv); // 其他字符串保持不变
                                }
                            }
                            else
                            {
                                xList.Add(tv); // 非字符串值保持不变
                            }
                        }

                        if (updated)
                        {
                            // The rebuilt buffer still starts with the TLM regapp entry, so it
                            // replaces that application's record on the entity.
                            entity.XData = new ResultBuffer(xList.ToArray());
                            tr.Commit();
                            ed.WriteMessage("\n带状面积名称已更新为: {0}", newName);
                        }
                        else
                        {
                            ed.WriteMessage("\n更新带状面积名称：未找到名称字段");
                            tr.Abort();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        ed.WriteMessage("\n更新带状面积名称失败: {0}", ex.Message);
                        tr.Abort();
                    }
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n更新带状面积名称异常: {0}", ex.Message);
            }
        }
    }
}
