/*
 * Marks and counts drawing locations in AutoCAD and holds the data types for a JSON reply, read by
 * property name. RegionXDataHelper reads a region's name from extended data (XData) stored under
 * several registered application names, and ensures REGION_NAME is registered. The TLDCOUNT
 * command loops on point picks and keeps the placed block references in a static list. A click
 * near an existing mark erases it, and a click elsewhere inserts a new red check-mark block. When
 * picking ends, the user enters a name and unit, and the result goes to the current RegionPanel
 * and into each mark's XData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Microsoft.Win32;
using Autodesk.AutoCAD.Runtime;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using System.Drawing;

// 指定别名避免歧义
using SysRect = System.Drawing.Rectangle;
using CadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RegionToolkit
{
    // 允许接收 code / data / message 的模型；data 字段名按说明使用中文
    internal class AIQuoteResult
    {
        /// <summary>
        /// Newtonsoft binds JSON keys to these property names exactly as they are written, so a
        /// renamed property stops receiving its value.
        /// </summary>
        public string 清单编码与名称 { get; set; } = "";
        public string 说明 { get; set; } = "";
        public double 综合单价 { get; set; }
        public double 合价 { get; set; }           // 对应“合计单价（元）”
    }
    /// <summary>
    /// Envelope for the quote reply: a numeric code, a message, and the quote fields as a nested
    /// data object, which may be absent.
    /// </summary>
    internal class QuoteResponseWrapper
    {
        public int code { get; set; }
        public string message { get; set; } = "";
        public AIQuoteResult data { get; set; }
    }
    /// <summary>
    /// Envelope for the chat reply, with the same code and message layout; the reply text sits
    /// inside the data object.
    /// </summary>
    internal class ChatResponseWrapper
    {
        public int code { get; set; }
        public string message { get; set; } = "";
        public ChatData data { get; set; }
    }

    internal class ChatData
    {
        public string reply { get; set; }  // AI给出的回复文本
    }

    // XData 工具
    internal static class RegionXDataHelper
    {
        // 集中定义注册表名（已注册 REGION_NAME）
        internal const string AppName = "REGION_NAME";

        /// <summary>
        /// Returns the first ASCII string (group code 1000) from the first application name that
        /// has XData on the entity. An Entity argument binds to this overload rather than the
        /// DBObject one. A found value is returned even when it is empty.
        /// </summary>
        internal static string GetName(Entity ent)
        {
            // The order of these checks sets priority: REGION_NAME wins over REGION_APP, then
            // TL_HMJ, then AREA_DRAW. Only the first application found is searched.
            var xd = ent.GetXDataForApplication(AppName);
            if (xd == null)
            {
                xd = ent.GetXDataForApplication("REGION_APP");
                if (xd == null)
                {
                    xd = ent.GetXDataForApplication("TL_HMJ");
                    if (xd == null)
                    {
                        xd = ent.GetXDataForApplication("AREA_DRAW");
                        if (xd == null) return null;
                    }
                }
            }
            // The leading 1001 application-name entry has a different type code, so the first 1000
            // entry after it is the name.
            var it = xd.GetEnumerator();
            while (it.MoveNext())
            {
                var tv = it.Current;
                if (tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                    return tv.Value as string;
            }
            return null;
        }

        /// <summary>
        /// Same lookup order as the Entity overload, but it returns null for a null object. Empty
        /// strings are skipped, and the search moves on to later entries and later applications
        /// until a non-empty name is found.
        /// </summary>
        public static string GetName(DBObject ent)
        {
            if (ent == null) return null;
            // 依次检查各应用名下的 XData
            string[] apps = new[] { AppName, "REGION_APP", "TL_HMJ", "AREA_DRAW" };
            foreach (var app in apps)
            {
                // Each ResultBuffer is disposed after its application has been scanned, including
                // when the method returns from inside the loop.
                using (var xd = ent.GetXDataForApplication(app))
                {
                    if (xd == null) continue;
                    var it = xd.GetEnumerator();
                    while (it.MoveNext())
                    {
                        var tv = it.Current;
                        if (tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                        {
                            var s = tv.Value as string;
                            if (!string.IsNullOrEmpty(s)) return s;
                        }
                    }
                }
            }
            return null;
        }
        // 确保 REGION_NAME 应用名已登记
        internal static void EnsureRegAppRegistered()
        {
            // Uses the active document without a null check or document lock, so it must be called
            // while a document is open and in a context where writing to its database is allowed.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var regAppTable = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
                // XData can only be attached under a registered application name, so a missing
                // name is added once and later calls find it.
                if (!regAppTable.Has(AppName))
                {
                    regAppTable.UpgradeOpen();
                    var rec = new RegAppTableRecord { Name = AppName };
                    regAppTable.Add(rec);
                    tr.AddNewlyCreatedDBObject(rec, true);
                }
                // The commit runs even when nothing was added, which ends the read-only
                // transaction normally.
                tr.Commit();
            }
        }

    }
    // 统计命令类
    public class CountCommands
    {
        /// <summary>
        /// These statics are shared by every TLDCOUNT run and by the helper methods, which reach
        /// the drawing only through _currentDoc.
        /// </summary>
        private static Document _currentDoc;
        private static bool _isCounting = false;
        /// <summary>
        /// Holds the ObjectIds of the marks placed in the current session; its Count is the
        /// reported count and becomes CountItem.Count.
        /// </summary>
        private static List<ObjectId> _checkMarks = new List<ObjectId>();
        /// <summary>
        /// Sets both the mark geometry and the hit radius: 50 gives a background circle of radius
        /// 30 and a click tolerance of 40.
        /// </summary>
        private static double _markSize = 50.0; // 标记大小

        /// <summary>
        /// Resets the shared state before picking starts, so marks from an earlier, unfinished
        /// session are no longer counted, although they stay in the drawing.
        /// </summary>
        [CommandMethod("TLDCOUNT")]
        public void StartCount()
        {
            // 1. 获取当前文档
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            _currentDoc = doc;
            _isCounting = true;
            _checkMarks.Clear();

            Editor ed = doc.Editor;
            ed.WriteMessage("\n开始布置打勾标记，请点击要放置标记的位置（按ESC结束）...");

            // 2. 进入标记布置模式
            StartPlacingMarks();
        }

        private static void StartPlacingMarks()
        {
            Document doc = _currentDoc;
            Editor ed = doc.Editor;

            ed.WriteMessage("\n提示：每点击一个位置会放置一个红色✓标记，点击已有标记可删除");

            // 循环获取点击位置直到按ESC
            while (_isCounting)
            {
                try
                {
                    // 获取用户点击的位置
                    PromptPointResult ppr = ed.GetPoint("\n请点击要放置标记的位置（按ESC结束）: ");

                    // ESC ends picking. Other non-OK statuses, such as an empty Enter, just prompt
                    // again because _isCounting is still true.
                    if (ppr.Status == PromptStatus.Cancel)
                    {
                        break;
                    }

                    if (ppr.Status == PromptStatus.OK)
                    {
                        // 检查是否点击在已有标记上
                        ObjectId existingMarkId = CheckIfClickedOnMark(ppr.Value, ed);

                        // A toggle: a pick within the hit radius of a tracked mark removes it
                        // instead of stacking a second mark on the same spot.
                        if (!existingMarkId.IsNull)
                        {
                            // 点击了已有标记，删除它
                            RemoveMark(existingMarkId);
                        }
                        else
                        {
                            // 在点击位置放置新标记
                            CreateMarkAtPoint(ppr.Value);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Any exception in a pick cycle stops the loop, and the code then falls
                    // through to the completion step with whatever marks are tracked.
                    ed.WriteMessage("\n操作时出错: " + ex.Message);
                    break;
                }
            }

            // 结束后询问用户名称和单位
            if (_checkMarks.Count > 0)
            {
                // Name and unit are asked for only when at least one mark exists. If no mark
                // exists, nothing is written to the panel or to XData.
                GetUserInputAndComplete();
            }
            else
            {
                ed.WriteMessage("\n未放置任何标记，操作取消");
            }
        }


        // 向标记添加统计信息
        private static void WriteCountInfoToMarks(CountItem item)
        {
            // Locks the document because it writes XData to every marked object. It registers
            // COUNT_INFO first so that the 1001 entry below refers to a known application.
            Database db = _currentDoc.Database;

            using (_currentDoc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // 先注册应用程序名称
                RegAppTable regAppTable = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
                if (!regAppTable.Has("COUNT_INFO"))
                {
                    regAppTable.UpgradeOpen();
                    RegAppTableRecord regAppRecord = new RegAppTableRecord();
                    regAppRecord.Name = "COUNT_INFO";
                    regAppTable.Add(regAppRecord);
                    tr.AddNewlyCreatedDBObject(regAppRecord, true);
                }

                // Null ids and objects that are not entities are skipped, so those marks get no
                // name or unit. Each remaining mark receives COUNT_INFO with the name and unit as
                // two 1000 strings.
                foreach (ObjectId markId in item.MarkedObjects)
                {
                    if (markId.IsNull)
                    {
                        continue;
                    }

                    // 以读写模式打开标记
                    Entity entity = tr.GetObject(markId, OpenMode.ForWrite) as Entity;
                    if (entity == null)
                    {
                        continue;
                    }

                    // 创建XData
                    ResultBuffer xdata = new ResultBuffer(
                        new TypedValue(1001, "COUNT_INFO"),
                        new TypedValue(1000, item.Name),
                        new TypedValue(1000, item.Unit)
                    );

                    // 直接设置XData
                    entity.XData = xdata;
                }

                // Committing stores the XData on all marks together; an exception before this
                // point leaves none of them changed.
                tr.Commit();
            }
        }



        /// <summary>
        /// Returns the first tracked mark whose centre lies within the search radius of the picked
        /// point, or ObjectId.Null when no mark does or the lookup fails.
        /// </summary>
        private static ObjectId CheckIfClickedOnMark(Point3d point, Editor ed)
        {
            try
            {
                // Example: with _markSize 50, the radius is 40. A pick at an offset of (25, 25)
                // from a mark's insertion point is about 35.4 away, so it hits that mark.
                double searchRadius = _markSize * 0.8;
                Database db = _currentDoc.Database;

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // 使用 ToList() 创建副本避免枚举时修改
                    var markIdsCopy = _checkMarks.ToList();

                    // Iterates over a copy because the catch block below can remove ids from
                    // _checkMarks during the loop.
                    foreach (ObjectId markId in markIdsCopy)
                    {
                        if (markId.IsNull || markId.IsErased)
                        {
                            continue;
                        }

                        // If a tracked id cannot be opened or measured, it is dropped from
                        // _checkMarks, which also lowers the count.
                        try
                        {
                            Entity entity = tr.GetObject(markId, OpenMode.ForRead) as Entity;
                            if (entity == null)
                            {
                                continue;
                            }

                            Point3d markPos;
                            // Marks are block references, so they normally take the extents
                            // branch. The block is symmetric about its origin (circle radius 30),
                            // so the centre of its extents is the insertion point.
                            if (entity is Circle circle)
                            {
                                markPos = circle.Center;
                            }
                            else
                            {
                                Extents3d extents = entity.GeometricExtents;
                                markPos = new Point3d(
                                    (extents.MinPoint.X + extents.MaxPoint.X) / 2,
                                    (extents.MinPoint.Y + extents.MaxPoint.Y) / 2,
                                    (extents.MinPoint.Z + extents.MaxPoint.Z) / 2
                                );
                            }

                            // The distance is measured in 3D, so a mark at a different Z needs a
                            // closer pick in XY.
                            double distance = point.DistanceTo(markPos);
                            if (distance <= searchRadius)
                            {
                                return markId;
                            }
                        }
                        catch (System.Exception)
                        {
                            // 如果获取实体失败，从列表中移除无效的ID
                            _checkMarks.Remove(markId);
                        }
                    }

                    // Only reads happen here. Returning from inside the loop disposes the
                    // transaction without a commit, which ends it the same way.
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("检查标记点击失败: " + ex.Message);
            }
            // Failures are only written to debug output and reported as "no mark hit", so the pick
            // then places a new mark.
            return ObjectId.Null;
        }

        /// <summary>
        /// Defines the TLD_MARK block the first time it is needed, inserts a reference at the
        /// picked point in model space, tags it with COUNT_MARK XData and tracks its id. If any
        /// step fails, the transaction is aborted and the id is not tracked.
        /// </summary>
        private static void CreateMarkAtPoint(Point3d point)
        {
            Database db = _currentDoc.Database;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // 获取或创建块定义
                    BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord btr;
                    // The block definition is created only once per drawing, so later changes to
                    // _markSize do not alter an existing TLD_MARK block.
                    if (!bt.Has("TLD_MARK"))
                    {
                        bt.UpgradeOpen();
                        BlockTableRecord newBtr = new BlockTableRecord();
                        newBtr.Name = "TLD_MARK";
                        newBtr.Origin = Point3d.Origin;
                        bt.Add(newBtr);
                        tr.AddNewlyCreatedDBObject(newBtr, true);

                        // 创建红色✓标记的块定义
                        // 圆形背景
                        Circle bg = new Circle(Point3d.Origin, Vector3d.ZAxis, _markSize * 0.6);
                        // The circle is centred on the block origin, so the mark is centred on the
                        // clicked point.
                        bg.SetDatabaseDefaults();
                        bg.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, 1); // 红色
                        newBtr.AppendEntity(bg);
                        tr.AddNewlyCreatedDBObject(bg, true);

                        // ✓符号路径
                        Polyline check = new Polyline();
                        check.SetDatabaseDefaults();
                        check.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, 7); // 黑色
                        check.LineWeight = LineWeight.LineWeight070;

                        // ✓符号坐标点
                        Point2d p1 = new Point2d(-_markSize * 0.3, 0.0);
                        // Three vertices form the tick: (-15, 0) down to (-5, -15), then up to
                        // (20, 10) when _markSize is 50.
                        Point2d p2 = new Point2d(-_markSize * 0.1, -_markSize * 0.3);
                        Point2d p3 = new Point2d(_markSize * 0.4, _markSize * 0.2);

                        // Zero bulge and zero widths give straight segments. The visible thickness
                        // comes from the lineweight set above.
                        check.AddVertexAt(0, p1, 0.0, 0.0, 0.0);
                        check.AddVertexAt(1, p2, 0.0, 0.0, 0.0);
                        check.AddVertexAt(2, p3, 0.0, 0.0, 0.0);

                        newBtr.AppendEntity(check);
                        tr.AddNewlyCreatedDBObject(check, true);
                    }

                    // 在模型空间中插入标记
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                    // 创建标记块参考
                    BlockReference markRef = new BlockReference(point, bt["TLD_MARK"]);
                    // The reference must be appended and added to the transaction before its
                    // ObjectId and Handle are valid for the XData below.
                    ms.AppendEntity(markRef);
                    tr.AddNewlyCreatedDBObject(markRef, true);

                    // 添加关联XData
                    AddCountMarkXData(markRef, markRef.ObjectId, markRef.ObjectId, tr);

                    // 记录标记点 - 直接使用 ObjectId
                    _checkMarks.Add(markRef.ObjectId);

                    // The count message comes before the commit, so it also shows when the commit
                    // itself would fail.
                    _currentDoc.Editor.WriteMessage(string.Format("\n已放置块标记，当前计数: {0}", _checkMarks.Count));

                    tr.Commit();
                }
                catch (System.Exception ex)
                {
                    _currentDoc.Editor.WriteMessage($"\n创建块标记失败: {ex.Message}");
                    // Aborting rolls back the block definition if it was created in this same
                    // call.
                    tr.Abort();
                }
            }
        }

        /// <summary>
        /// Reads the handles stored under COUNT_MARK on the mark and erases each object they
        /// resolve to, removing it from _checkMarks. At the only shown caller, these handles point
        /// back to the mark itself.
        /// </summary>
        private static void RemoveMark(ObjectId markId)
        {
            using (Transaction tr = _currentDoc.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    Entity entity = tr.GetObject(markId, OpenMode.ForRead) as Entity;
                    if (entity != null)
                    {
                        // 获取关联的图形ID
                        ResultBuffer xdata = entity.GetXDataForApplication("COUNT_MARK");
                        // A mark without COUNT_MARK XData is left in place, but the count message
                        // is still printed.
                        if (xdata != null)
                        {
                            List<string> handlesToRemove = new List<string>();
                            var it = xdata.GetEnumerator();
                            while (it.MoveNext())
                            {
                                var tv = it.Current;
                                // Handles stored with group code 1005 come back as hexadecimal
                                // strings, so they are collected as text and converted below.
                                if (tv.TypeCode == (int)DxfCode.ExtendedDataHandle)
                                {
                                    string handle = tv.Value as string;
                                    if (!string.IsNullOrEmpty(handle))
                                    {
                                        handlesToRemove.Add(handle);
                                    }
                                }
                            }

                            // 删除关联的图形
                            foreach (string handleStr in handlesToRemove)
                            {
                                try
                                {
                                    // Handle已经是字符串，直接用它创建Handle对象
                                    long handleValue = Convert.ToInt64(handleStr, 16);
                                    // The handle string is read as base 16. For example, "2A3"
                                    // becomes 675.
                                    Handle handle = new Handle(handleValue);

                                    // 通过Handle获取ObjectId
                                    ObjectId objId = _currentDoc.Database.GetObjectId(false, handle, 0);

                                    // GetObjectId with createIfNotFound false looks up only
                                    // objects that already exist in this database.
                                    if (!objId.IsNull)
                                    {
                                        Entity relatedEntity = tr.GetObject(objId, OpenMode.ForWrite) as Entity;
                                        if (relatedEntity != null)
                                        {
                                            relatedEntity.Erase();
                                            // The id is removed from _checkMarks only after a
                                            // successful erase, so the reported count matches the
                                            // marks left in the drawing.
                                            _checkMarks.Remove(objId);
                                        }
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    System.Diagnostics.Debug.WriteLine("删除标记图形失败: " + ex.Message);
                                }
                            }
                        }

                        // Reported even when no handle resolved, in which case the count is
                        // unchanged.
                        _currentDoc.Editor.WriteMessage(string.Format("\n已删除标记，当前计数: {0}", _checkMarks.Count));
                    }

                    tr.Commit();
                }
                catch (System.Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine("删除标记失败: " + ex.Message);
                    tr.Abort();
                }
            }
        }

        /// <summary>
        /// Stores the two given ids as 1005 handles under COUNT_MARK. The only shown caller passes
        /// the block reference's own id for both.
        /// </summary>
        private static void AddCountMarkXData(Entity entity, ObjectId circleId, ObjectId checkMarkId, Transaction tr)
        {
            try
            {
                Database db = entity.Database;

                // 确保COUNT_MARK已注册
                RegAppTable regAppTable = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
                if (!regAppTable.Has("COUNT_MARK"))
                {
                    regAppTable.UpgradeOpen();
                    RegAppTableRecord regAppRecord = new RegAppTableRecord();
                    regAppRecord.Name = "COUNT_MARK";
                    regAppTable.Add(regAppRecord);
                    tr.AddNewlyCreatedDBObject(regAppRecord, true);
                }

                // The first entry must be the 1001 application name; the handles that follow
                // belong to that application.
                ResultBuffer xdata = new ResultBuffer();
                xdata.Add(new TypedValue(1001, "COUNT_MARK"));
                xdata.Add(new TypedValue(1005, circleId.Handle.ToString()));
                xdata.Add(new TypedValue(1005, checkMarkId.Handle.ToString()));

                // Errors are written to debug output only, so the mark is still committed and
                // tracked, but without link data.
                entity.XData = xdata;
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("添加标记XData失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Asks for a name and then a unit. Cancelling either prompt returns early, leaving
        /// _isCounting true and the marks in the drawing and in _checkMarks.
        /// </summary>
        private static void GetUserInputAndComplete()
        {
            Editor ed = _currentDoc.Editor;

            PromptStringOptions nameOpts = new PromptStringOptions("\n请输入名称: ");
            nameOpts.AllowSpaces = true;

            PromptResult nameResult = ed.GetString(nameOpts);
            // AllowSpaces lets a name contain spaces instead of ending the input at the first
            // space.
            if (nameResult.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\n操作已取消");
                return;
            }

            PromptStringOptions unitOpts = new PromptStringOptions("\n请输入单位: ");
            unitOpts.AllowSpaces = true;

            PromptResult unitResult = ed.GetString(unitOpts);
            if (unitResult.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\n操作已取消");
                return;
            }

            // MarkedObjects is a copy, because _checkMarks is cleared at the end and would
            // otherwise empty the item's list.
            CountItem countItem = new CountItem
            {
                Name = nameResult.StringResult.Trim(),
                Count = _checkMarks.Count,
                Unit = unitResult.StringResult.Trim(),
                MarkedObjects = new List<ObjectId>(_checkMarks)
            };

            // The panel receives the item before the XData is written. If no panel is current,
            // only the XData and the message record the count.
            AddCountDataToPanel(countItem);
            WriteCountInfoToMarks(countItem);
            ed.WriteMessage(string.Format("\n统计完成: {0} - {1} {2}", countItem.Name, countItem.Count, countItem.Unit));

            // Clearing ends the session. The next TLDCOUNT run resets these fields again in any
            // case.
            _isCounting = false;
            _checkMarks.Clear();
        }

        private static void AddCountDataToPanel(CountItem countItem)
        {
            RegionPanel panel = GetCurrentRegionPanel();
            if (panel != null)
            {
                panel.AddCountData(countItem);
            }
        }

        /// <summary>
        /// May return null, which AddCountDataToPanel treats as having no panel to update.
        /// </summary>
        private static RegionPanel GetCurrentRegionPanel()
        {
            return RegionCommands.GetCurrentPanel();
        }
    }
}
