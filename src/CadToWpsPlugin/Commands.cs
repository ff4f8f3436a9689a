/*
 * Two commands gray the drawing and undo it, keeping each object's original colour in XData under
 * a registered application name. GRAYALLENTITIES sets every non-dependent layer to ACI 8, tries to
 * thaw and unlock it, and switches current-space entities to ByLayer. It backs up a colour only
 * when no backup exists yet, so repeated runs keep the first original. UNGRAYALLENTITIES reads the
 * backup, rebuilds the colour through CreateColor and rewrites the XData to just the application
 * name. Both commands work in one transaction, register the application first, commit, then
 * regenerate the view.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.Colors;

namespace CadToWpsPlugin
{
    public static class Commands
    {
        /// <summary>
        /// Shared by both commands and EnsureRegApp; the extension methods below use the same text
        /// as a literal, so the two must stay equal for backups to be found.
        /// </summary>
        internal const string RegAppName = "CAD2WPS_GRAY_BACKUP";

        [CommandMethod("GRAYALLENTITIES")]
        public static void GrayAllEntities()
        {
            Document doc = App.DocumentManager.MdiActiveDocument;
            // With no active document the command ends without touching any drawing.
            if (doc == null) return;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // XData can only be stored under a registered application name, so registration
                // comes before any backup is written.
                EnsureRegApp(db, tr);

                // 处理所有图层
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId id in lt)
                {
                    LayerTableRecord ltr = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    // Dependent layers are skipped here as in UnGrayAllEntities, so they never carry
                    // a backup.
                    if (ltr.IsDependent) continue;
                    if (!ltr.IsWriteEnabled) ltr.UpgradeOpen();

                    // 备份颜色
                    if (!ltr.XDataHasBackup())
                        ltr.BackupColorToXData();

                    // The layer is grayed on every pass, even when a backup already existed, so a
                    // second run just re-grays while the first original stays in the XData.
                    ltr.Color = Color.FromColorIndex(ColorMethod.ByAci, 8);
                    
                    if (ltr.IsFrozen)
                    {
                        // A failure here leaves the layer as it is and does not abort the
                        // transaction or the loop.
                        try { ltr.IsFrozen = false; }
                        catch { /* 当前图层不能解冻，跳过 */ }
                    }
                    if (ltr.IsLocked)
                    {
                        try { ltr.IsLocked = false; }
                        catch { /* 跳过锁定图层 */ }
                    }
                }

                // 处理图形实体
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                // Only the current space is walked, so entities in other layouts or inside block
                // definitions keep their colours.
                foreach (ObjectId id in ms)
                {
                    // 1. 先把 DBObject 取出来
                    DBObject dbObj = tr.GetObject(id, OpenMode.ForRead);

                    // 2. 跳过 ProxyEntity
                    if (dbObj is ProxyEntity)
                        continue;

                    // 3. 再开 Entity，注意要 ForRead 或 ForWrite 都可
                    Entity ent = dbObj as Entity;
                    if (ent == null)
                        continue;                 // 万一不是实体，保险跳过

                    // The entity is write-opened even when a backup exists, because its colour is
                    // reset to ByLayer in every case, which makes it show its layer's gray.
                    if (!ent.IsWriteEnabled) ent.UpgradeOpen();

                    // 备份颜色
                    if (!ent.XDataHasBackup())
                        ent.BackupColorToXData();

                    // 设置为随层
                    ent.Color = Color.FromColorIndex(ColorMethod.ByLayer, 0);
                }

                // If any step above throws, the transaction is disposed uncommitted and every
                // change in it is rolled back.
                tr.Commit();
            }

            // The regeneration runs after the commit so the new colours appear on screen.
            ed.Regen();
        }

        [CommandMethod("UNGRAYALLENTITIES")]
        public static void UnGrayAllEntities()
        {
            Document doc = App.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                EnsureRegApp(db, tr);

                // 处理所有图层
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId id in lt)
                {
                    LayerTableRecord ltr = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    if (ltr.IsDependent) continue;

                    // Layers without a backup group are left untouched and are never opened for
                    // write.
                    if (ltr.TryRestoreColorFromXData(out var idx, out var rgb))
                    {
                        if (!ltr.IsWriteEnabled)
                            ltr.UpgradeOpen();

                        ltr.Color = CreateColor(idx, rgb);
                        // Only the application name is written back, replacing the stored index
                        // and RGB.
                        ltr.XData = new ResultBuffer(new TypedValue(1001, RegAppName));   // 清掉备份
                    }
                }

                // 处理图形实体
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    // 1. 先把 DBObject 取出来
                    DBObject dbObj = tr.GetObject(id, OpenMode.ForRead);

                    // 2. 跳过 ProxyEntity
                    if (dbObj is ProxyEntity)
                        continue;

                    // 3. 再开 Entity，注意要 ForRead 或 ForWrite 都可
                    Entity ent = dbObj as Entity;
                    if (ent == null)
                        continue;                 // 万一不是实体，保险跳过

                    // As with layers, only entities that carry a backup are opened for write;
                    // others keep their current colour.
                    if (ent.TryRestoreColorFromXData(out var idx, out var rgb))
                    {
                        if (!ent.IsWriteEnabled) ent.UpgradeOpen();

                        ent.Color = CreateColor(idx, rgb);
                        ent.XData = new ResultBuffer(new TypedValue(1001, RegAppName));   // 清掉备份
                    }
                }

                tr.Commit();
            }

            ed.Regen();
        }

        // ---------- 工具方法 ----------
        private static void EnsureRegApp(Database db, Transaction tr)
        {
            RegAppTable ral = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            // Registration happens once per drawing; later calls only read the table.
            if (!ral.Has(RegAppName))
            {
                ral.UpgradeOpen();
                RegAppTableRecord rec = new RegAppTableRecord { Name = RegAppName };
                ral.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
            }
        }
        /// <summary>
        /// Example: rgb 16744448 (0xFF8000) gives red 255, green (byte)0xFF80 = 128 and blue 0; an
        /// rgb of -1 falls through to the index cases.
        /// </summary>
        private static Color CreateColor(short idx, int rgb)
        {
            // 256 and 0 are the ACI codes for ByLayer and ByBlock, as produced by GetColorIndex.
            // For example, a stored 256 comes back as ByLayer, not as index 256. Any other value,
            // such as 1, becomes that plain ACI index, unless a true colour was saved with it.
            if (rgb >= 0)               // 原真彩色
                return Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
            if (idx == 256)             // 原 ByLayer
                return Color.FromColorIndex(ColorMethod.ByLayer, 0);
            else if (idx == 0)          // 原 ByBlock
                return Color.FromColorIndex(ColorMethod.ByBlock, 0);
            else                        // 普通 ACI
                return Color.FromColorIndex(ColorMethod.ByAci, idx);
        }
    }
    /// <summary>
    /// Stores and reads the backup group: application name (1001), ACI index (1070) and, for true
    /// colours only, a packed RGB (1071).
    /// </summary>
    internal static class XDataColorBackupExtensions
    {
        // 备份当前颜色到 XData
        internal static void BackupColorToXData(this DBObject obj)
        {
            // An object that is neither an Entity nor a layer record is backed up as 256, which
            // CreateColor restores as ByLayer.
            short idx = GetColorIndex(obj);
            ResultBuffer rb = new ResultBuffer(
                new TypedValue(1001, "CAD2WPS_GRAY_BACKUP"),
                new TypedValue(1070, idx));
            // 真彩色另存 RGB（1071），否则只能恢复成近似的 ACI 索引
            Color c = (obj as Entity)?.Color ?? (obj as LayerTableRecord)?.Color;
            // For RGB 255,128,0 the packed value is 16711680 + 32768 + 0 = 16744448; ByLayer,
            // ByBlock and ACI colours get no 1071 entry.
            if (c != null && c.ColorMethod == ColorMethod.ByColor)
                rb.Add(new TypedValue(1071, c.Red << 16 | c.Green << 8 | c.Blue));
            obj.XData = rb;
        }

        // 检查是否已有备份
        internal static bool XDataHasBackup(this DBObject obj)
        {
            // Scans every XData group, not only this application's, for a 1001 entry with the
            // registered name.
            ResultBuffer rb = obj.XData;
            return rb != null &&
                   System.Linq.Enumerable.Any(rb.AsArray(),
                   tv => tv.TypeCode == 1001 && (string)tv.Value == "CAD2WPS_GRAY_BACKUP");
        }

        // 从 XData 恢复颜色
        internal static bool TryRestoreColorFromXData(this DBObject obj, out short idx, out int rgb)
        {
            // These defaults are what callers see on failure: index 0 and rgb -1, the value
            // CreateColor treats as no true colour.
            idx = 0;
            rgb = -1;
            ResultBuffer rb = obj.GetXDataForApplication("CAD2WPS_GRAY_BACKUP");
            // The result is null when the object carries no XData for this application.
            if (rb == null) return false;
            TypedValue[] arr = rb.AsArray();
            // The backup group is read wherever it stands among other applications' XData: its
            // app name first, 1070 integer second, then a 1071 RGB for a true colour, as
            // BackupColorToXData writes it.
            if (arr.Length >= 2 &&
                arr[0].TypeCode == 1001 && (string)arr[0].Value == "CAD2WPS_GRAY_BACKUP" &&
                arr[1].TypeCode == 1070)
            {
                idx = (short)arr[1].Value;
                // A missing 1071 keeps rgb at -1, so the colour is rebuilt from the index alone.
                if (arr.Length >= 3 && arr[2].TypeCode == 1071) rgb = (int)arr[2].Value;
                return true;
            }
            return false;
        }

        // 取得 ACI 索引
        private static short GetColorIndex(DBObject o)
        {
            // A null colour is backed up as 256, which is later restored as ByLayer.
            if (o is Entity ent)   return ent.Color?.ColorIndex ?? 256;
            if (o is LayerTableRecord ltr) return ltr.Color?.ColorIndex ?? 256;
            return 256;
        }
    }
}
