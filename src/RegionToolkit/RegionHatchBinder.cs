using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;          // ObjectId / DBDictionary / Xrecord ...
using Autodesk.AutoCAD.Runtime;

namespace RegionToolkit
{
    /// <summary>
    /// Links hatches and regions through a shared "HATCH_IDS" Xrecord in each object's extension
    /// dictionary; callers need an open transaction and both objects already in the database.
    /// </summary>
    internal static class RegionHatchBinder
    {
        private const string DictKey = "QTO_BIND";
        private const string RecName = "HATCH_IDS";

        /// <summary>
        /// 将 Hatch ↔ Region 双向写入对方 Extension Dictionary（软指针）。
        /// 不影响映射稳定性：Hatch 与 Region 可继续独立编辑。
        /// </summary>
        internal static void BindRegionToHatch(
            Database db,
            Transaction tr,
            Hatch hatch,
            Region region)
        {
            if (hatch == null || region == null)
                throw new System.Exception("BindRegionToHatch 参数不能为空");

            // Writes both directions separately, so if the second call throws, the first link
            // stays unless the caller's transaction is aborted.
            AddSoftPointerToDict(tr, region, RecName, hatch.ObjectId);   // Region → Hatch
            AddSoftPointerToDict(tr, hatch, RecName, region.ObjectId);   // Hatch → Region
            jw_auto_tool_v7.RegionHatchBinder.BindRegionToHatch(db, tr, hatch, region);   // SELECTREGIONBYHATCH 读取的 RegionLinker XData
        }

        /// <summary>读出某 Region 绑定的所有 Hatch ObjectId（可能 0/1/N）。</summary>
        internal static IEnumerable<ObjectId> GetHatchesOfRegion(
            Transaction tr, Region region)
        {
            // Yields nothing, rather than throwing, when the region has no extension dictionary or
            // no record; results are read lazily, so the transaction must stay open while
            // enumerating.
            if (region == null || region.ExtensionDictionary.IsNull)
                yield break;

            DBDictionary dict = (DBDictionary)tr
                .GetObject(region.ExtensionDictionary, OpenMode.ForRead);

            if (!dict.Contains(RecName))
                yield break;

            Xrecord xr = (Xrecord)tr.GetObject(dict.GetAt(RecName), OpenMode.ForRead);
            // Only soft-pointer entries are returned, so other value types in the record are
            // skipped.
            foreach (TypedValue tv in xr.Data)
                if (tv.TypeCode == (int)DxfCode.SoftPointerId)
                    yield return (ObjectId)tv.Value;
        }

        // ----------------- 私有逻辑 -----------------
        private static void AddSoftPointerToDict(
            Transaction tr,
            Entity ent,            // Region / Hatch
            string recName,
            ObjectId id2Store)
        {
            // a) 如果实体还没有扩展字典，就先创建
            if (ent.ExtensionDictionary.IsNull)
            {
                // Creating the dictionary requires write access; an entity opened for read is
                // upgraded here, one already open for write is left as it is.
                if (!ent.IsWriteEnabled) ent.UpgradeOpen();
                ent.CreateExtensionDictionary();
            }

            DBDictionary dict = (DBDictionary)tr
                .GetObject(ent.ExtensionDictionary, OpenMode.ForWrite);

            // b) 取出或新建 Xrecord
            Xrecord xr;
            if (dict.Contains(recName))
            {
                // A duplicate id is ignored, so binding the same pair twice still leaves one entry
                // per side.
                xr = (Xrecord)tr.GetObject(dict.GetAt(recName), OpenMode.ForWrite);
                // 若已包含同一 ObjectId，直接返回
                if (xr.Data.Cast<TypedValue>().Any(tv => (ObjectId)tv.Value == id2Store))
                    return;
            }
            else
            {
                // The record is added to the dictionary before the transaction learns of it; both
                // steps are needed for it to persist on commit.
                xr = new Xrecord();
                dict.SetAt(recName, xr);
                tr.AddNewlyCreatedDBObject(xr, true);
            }

            // c) 把 ObjectId 追加为 SoftPointerId 类型
            var list = xr.Data?.AsArray().ToList()
                       ?? new List<TypedValue>();
            list.Add(new TypedValue((int)DxfCode.SoftPointerId, id2Store));
            // Data is rebuilt from a copy of the existing values plus the new id, keeping earlier
            // links in order.
            xr.Data = new ResultBuffer(list.ToArray());
        }
    }
}
