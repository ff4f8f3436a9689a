/*
 * Reads and renames band-area metadata stored as extended data (xdata) on AutoCAD Region entities.
 * ExtractBandData reads one entity's xdata by position into a BandData: the first ASCII string is
 * the type tag and the second is the name, the first two reals are the width and area, and the
 * first handle is the base curve. The model-space scan, the name search and the region-id lookup
 * each open a read transaction and pass every candidate entity through ExtractBandData.
 * UpdateBandName rewrites the second ASCII string in place. It works inside a caller's
 * transaction, or inside one it starts and then finishes itself. CountItem is a separate holder
 * for a name, a count, a unit, marked object ids and a creation time.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using acApp = Autodesk.AutoCAD.ApplicationServices.Application;  // 别名避免冲突
using Autodesk.AutoCAD.ApplicationServices;       // 访问 Document
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput; // 添加EditorInput命名空间以访问Editor

namespace RegionToolkit
{
    public class CountItem
    {
        public string Name { get; set; } = "";
        public int Count { get; set; } = 0;
        public string Unit { get; set; } = "";
        /// <summary>
        /// Starts as an empty list, so callers can add ids without a null check.
        /// </summary>
        public List<ObjectId> MarkedObjects { get; set; } = new List<ObjectId>();
        /// <summary>
        /// Takes the local clock time when the object is constructed.
        /// </summary>
        public DateTime CreateTime { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// 带状面积数据提取工具类
    /// 用于从DWG中提取带状面积数据
    /// </summary>
    public static class BandDataExtractor
    {
        /// <summary>
        /// The registered application name under which band xdata is read and rewritten; entities
        /// with no xdata under this name are never treated as bands.
        /// </summary>
        private const string BAND_APP_NAME = "TLM";
        /// <summary>
        /// The first ASCII string in the xdata must equal this for ExtractBandData to accept the
        /// entity, and IsBandRegion looks for it among the ASCII strings.
        /// </summary>
        private const string BAND_TYPE = "BAND";

        #region 带状面积数据提取（统一入口）

        /// <summary>
        /// 从实体中提取带状面积数据
        /// </summary>
        /// <param name="entity">实体对象</param>
        /// <param name="tr">事务</param>
        /// <param name="db">数据库</param>
        /// <returns>带状数据，如果不是带状面积返回null</returns>
        public static BandData ExtractBandData(Entity entity, Transaction tr, Database db)
        {
            // Only Region entities qualify; any other entity returns null before its xdata is
            // read.
            if (entity == null || !(entity is Region))
                return null;

            ResultBuffer xdata = entity.GetXDataForApplication(BAND_APP_NAME);
            if (xdata == null)
                return null;

            // Each slot is filled in the order its values appear, and the null, zero or default
            // value marks a slot as still open.
            string bandTypeMatch = null;
            string bandName = "带状面积";
            double bandWidth = 0;
            string baseCurveHandle = null;
            string bandAreaInfo = null;
            double bandArea = 0;

            ResultBufferEnumerator xdataEnum = xdata.GetEnumerator();
            while (xdataEnum.MoveNext())
            {
                TypedValue tv = xdataEnum.Current;

                // The leading registered-application-name entry uses a different type code, so the
                // first ASCII string counted here is the type tag.
                if (tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                {
                    if (bandTypeMatch == null)
                    {
                        bandTypeMatch = tv.Value as string; // 应该是"BAND"
                    }
                    else if (bandName == "带状面积")
                    {
                        bandName = tv.Value as string; // 名称
                    }
                }
                else if (tv.TypeCode == (int)DxfCode.ExtendedDataReal)
                {
                    // Example: reals 500.0 then 12000.0 give Width 500 and Area 12000, and any
                    // further reals are ignored. A stored width of 0 leaves the width slot open,
                    // so the next real becomes the width.
                    if (bandWidth == 0)
                    {
                        bandWidth = (double)tv.Value; // 宽度
                    }
                    else if (bandArea == 0)
                    {
                        bandArea = (double)tv.Value; // 面积
                    }
                }
                else if (tv.TypeCode == (int)DxfCode.ExtendedDataHandle)
                {
                    // Handle values come back as hexadecimal text. The first becomes the base
                    // curve, and the second is captured into bandAreaInfo.
                    if (baseCurveHandle == null)
                    {
                        baseCurveHandle = tv.Value as string; // 基础曲线handle
                    }
                    else if (bandAreaInfo == null)
                    {
                        bandAreaInfo = tv.Value as string; // 面积信息handle
                    }
                }
            }

            // 验证数据完整性
            if (bandTypeMatch != BAND_TYPE || bandWidth <= 0 || bandArea <= 0)
                return null;

            // 解析基础曲线句柄
            ObjectId baseCurveId = ObjectId.Null;
            // Execution reaches this point only when the tag equals BAND and both width and area
            // are positive. The handle text is parsed as hex, so "2A3" becomes 2×256 + 10×16 + 3 =
            // 675.
            if (!string.IsNullOrEmpty(baseCurveHandle))
            {
                try
                {
                    // With createIfNotFound false, a handle that is missing or malformed throws.
                    // The catch keeps ObjectId.Null, so the band is still returned, just without a
                    // base curve.
                    baseCurveId = db.GetObjectId(false, new Handle(Convert.ToInt64(baseCurveHandle, 16)), 0);
                }
                catch
                {
                    // 忽略无效的句柄
                }
            }

            // 直接使用直接存储的值
            return new BandData
            {
                RegionId = entity.ObjectId,
                BaseCurveId = baseCurveId,
                Name = bandName,
                Width = bandWidth,
                Area = bandArea,
                Unit = "mm²"
            };
        }

        /// <summary>
        /// 扫描数据库中所有带状面积数据
        /// </summary>
        /// <param name="db">数据库</param>
        /// <returns>所有带状数据列表</returns>
        public static List<BandData> ExtractAllBandData(Database db)
        {
            List<BandData> results = new List<BandData>();

            // Only model space is scanned. Bands inside block definitions or paper-space layouts
            // are not found.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

                foreach (ObjectId objId in btr)
                {
                    // Erased ids are skipped before opening, so no erased object is opened.
                    if (objId.IsErased) continue;

                    Entity entity = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                    if (entity == null) continue;

                    BandData bandData = ExtractBandData(entity, tr, db);
                    if (bandData != null)
                    {
                        results.Add(bandData);
                    }
                }

                // Every object here is opened read-only, so the commit only ends the transaction
                // cleanly.
                tr.Commit();
            }

            return results;
        }

        /// <summary>
        /// 根据名称查找带状数据
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="name">名称</param>
        /// <returns>匹配的带状数据列表</returns>
        public static List<BandData> FindBandDataByName(Database db, string name)
        {
            // A null or empty name returns an empty list without scanning the drawing.
            if (string.IsNullOrEmpty(name))
                return new List<BandData>();
                
            // Each call rescans all of model space. The match is ordinal and case-insensitive, and
            // several bands can share one name.
            List<BandData> allBandData = ExtractAllBandData(db);
            return allBandData.Where(bd => 
                string.Equals(bd.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// 根据带状面积ID查找带状数据
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="regionId">带状面积ID</param>
        /// <returns>带状数据，如果不存在则返回null</returns>
        public static BandData FindBandDataByRegionId(Database db, ObjectId regionId)
        {
            // Null or erased ids return null before any transaction is opened.
            if (regionId == ObjectId.Null || regionId.IsErased)
                return null;
                
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Entity entity = tr.GetObject(regionId, OpenMode.ForRead) as Entity;
                // The early return leaves the using block, which disposes the read-only
                // transaction without committing it.
                if (entity == null)
                    return null;
                    
                BandData bandData = ExtractBandData(entity, tr, db);
                tr.Commit();
                return bandData;
            }
        }
        
        /// <summary>
        /// 查询所有带状相关的ID（包括带状区域和基础曲线）
        /// </summary>
        /// <param name="bandData">带状数据</param>
        /// <returns>带状相关ID列表</returns>
        public static List<ObjectId> GetBandQueryIds(BandData bandData)
        {
            // The region id comes first, then the base curve. Null input gives an empty list, and
            // the curve is left out when its handle was missing or did not resolve.
            List<ObjectId> queryIds = new List<ObjectId>();
            
            if (bandData != null && !bandData.RegionId.IsNull)
            {
                queryIds.Add(bandData.RegionId);
            }
            
            if (bandData != null && !bandData.BaseCurveId.IsNull)
            {
                queryIds.Add(bandData.BaseCurveId);
            }
            
            return queryIds;
        }

        /// <summary>
        /// 检查实体是否为带状面积区域
        /// </summary>
        /// <param name="entity">实体对象</param>
        /// <returns>是否为带状面积</returns>
        public static bool IsBandRegion(Entity entity)
        {
            // This test is looser than ExtractBandData. BAND may be any ASCII string in the xdata,
            // and width and area are not checked, so an entity can pass here while ExtractBandData
            // still returns null.
            if (entity == null || !(entity is Region))
                return false;

            ResultBuffer xdata = entity.GetXDataForApplication(BAND_APP_NAME);
            if (xdata == null)
                return false;

            // 检查是否有BAND确认
            ResultBufferEnumerator xdataEnum = xdata.GetEnumerator();
            while (xdataEnum.MoveNext())
            {
                TypedValue tv = xdataEnum.Current;
                if (tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString &&
                    (tv.Value as string) == BAND_TYPE)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 根据名称更新带状面积的XData中的名称字段
        /// </summary>
        /// <param name="regionId">带状面积的ObjectId</param>
        /// <param name="newName">新名称</param>
        /// <param name="db">数据库对象</param>
        /// <returns>是否更新成功</returns>
        public static bool UpdateBandName(ObjectId regionId, string newName, Database db)
        {
            // Passing null makes the overload start, finish and dispose its own transaction.
            return UpdateBandName(regionId, newName, db, null);
        }

        /// <summary>
        /// 根据名称更新带状面积的XData中的名称字段
        /// </summary>
        /// <param name="regionId">带状面积的ObjectId</param>
        /// <param name="newName">新名称</param>
        /// <param name="db">数据库对象</param>
        /// <param name="existingTransaction">现有事务对象，如果为null则创建新事务</param>
        /// <returns>是否更新成功</returns>
        public static bool UpdateBandName(ObjectId regionId, string newName, Database db, Transaction existingTransaction)
        {
            // Invalid input is rejected before any transaction exists. The database itself is not
            // checked here.
            if (regionId.IsNull || regionId.IsErased || string.IsNullOrEmpty(newName))
            {
                System.Diagnostics.Debug.WriteLine($"UpdateBandName: 参数检查失败 - regionId.IsNull: {regionId.IsNull}, regionId.IsErased: {regionId.IsErased}, newName: '{newName}'");
                return false;
            }
            
            // Ownership rule: only a transaction started here is committed, aborted or disposed
            // here. A caller's transaction is left for the caller to finish.
            bool needsNewTransaction = false;
            Transaction tr = existingTransaction;
            
            if (tr == null)
            {
                tr = db.TransactionManager.StartTransaction();
                needsNewTransaction = true;
            }
            
            try
            {
                Entity entity = tr.GetObject(regionId, OpenMode.ForWrite) as Entity;
                if (entity == null)
                {
                    System.Diagnostics.Debug.WriteLine($"UpdateBandName: 无法获取实体对象");
                    return false;
                }
                
                // This also guarantees that the entity is a Region that carries TLM xdata.
                if (!IsBandRegion(entity))
                {
                    System.Diagnostics.Debug.WriteLine($"UpdateBandName: 实体不是带状面积");
                    return false;
                }
                
                ResultBuffer xdata = entity.GetXDataForApplication(BAND_APP_NAME);
                if (xdata == null)
                {
                    System.Diagnostics.Debug.WriteLine($"UpdateBandName: 没有找到XData");
                    return false;
                }
                
                // 遍历XData并更新名称字段
                List<TypedValue> newXDataList = new List<TypedValue>();
                bool nameUpdated = false;
                
                // 跟踪字符串数据的顺序
                int stringCount = 0;
                
                ResultBufferEnumerator xdataEnum = xdata.GetEnumerator();
                while (xdataEnum.MoveNext())
                {
                    TypedValue tv = xdataEnum.Current;
                    
                    if (tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                    {
                        // The counting matches ExtractBandData's slots. For example, with [app
                        // name TLM, "BAND", "Old", 500.0, 12000.0, handle 2A3], only "Old" is
                        // replaced, and every other entry, including the app name, is copied in
                        // its original order.
                        stringCount++;
                        // 第一个字符串是带状类型，第二个字符串是名称
                        if (stringCount == 1)
                        {
                            // 第一个字符串保持不变
                            newXDataList.Add(tv);
                        }
                        else if (stringCount == 2)
                        {
                            // 第二个字符串是名称，更新它
                            newXDataList.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, newName));
                            // Xdata holding only the type tag, with no second string, leaves this
                            // false and ends in the no-update branch.
                            nameUpdated = true;
                        }
                        else
                        {
                            // 其他字符串保持不变
                            newXDataList.Add(tv);
                        }
                    }
                    else
                    {
                        newXDataList.Add(tv);
                    }
                }
                
                // 如果没有找到名称字段，记录调试信息
                if (!nameUpdated)
                {
                    // 统计XData中的元素
                    int xdataCount = 0;
                    // This block only writes debug output; it re-enumerates the unchanged original
                    // buffer.
                    ResultBufferEnumerator debugEnum = xdata.GetEnumerator();
                    while (debugEnum.MoveNext())
                    {
                        xdataCount++;
                    }
                    System.Diagnostics.Debug.WriteLine($"UpdateBandName: 未找到名称字段，XData包含 {xdataCount} 个元素");
                    
                    // 输出所有XData内容用于调试
                    ResultBufferEnumerator debugEnum2 = xdata.GetEnumerator();
                    while (debugEnum2.MoveNext())
                    {
                        TypedValue tv = debugEnum2.Current;
                        System.Diagnostics.Debug.WriteLine($"  TypeCode: {tv.TypeCode}, Value: {tv.Value}");
                    }
                }
                
                // The new buffer starts with the TLM app-name entry, so assigning it replaces only
                // that application's xdata. In a caller's transaction, the change stays pending
                // until the caller commits.
                if (nameUpdated)
                {
                    // 更新实体的XData
                    entity.XData = new ResultBuffer(newXDataList.ToArray());
                    
                    if (needsNewTransaction)
                    {
                        tr.Commit();
                    }
                    
                    return true;
                }
                else
                {
                    if (needsNewTransaction)
                    {
                        // Aborting discards the write-open of the entity, which has not been
                        // changed.
                        tr.Abort();
                    }
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions turn into false. A caller's transaction is not aborted here, so the
                // caller decides whether to keep its other work.
                System.Diagnostics.Debug.WriteLine($"UpdateBandName: 异常 - {ex.Message}");
                if (needsNewTransaction) 
                {
                    tr.Abort();
                }
                return false;
            }
            finally
            {
                // This also covers the early returns that skipped both commit and abort. Disposing
                // an owned transaction that was never committed ends it without saving.
                if (needsNewTransaction && tr != null)
                {
                    tr.Dispose();
                }
            }
        }
        #endregion

        /// <summary>
        /// 带状面积数据
        /// </summary>
        public class BandData
        {
            /// <summary>
            /// These values are copied straight from the xdata. Area is not recomputed from the
            /// region's geometry, and ExtractBandData always sets Unit to "mm²".
            /// </summary>
            public ObjectId RegionId { get; set; }
            public ObjectId BaseCurveId { get; set; }
            public double Width { get; set; }
            public double Area { get; set; }
            public string Name { get; set; } = "带状面积";
            public string Unit { get; set; } = "mm²";
        }
    }
}
