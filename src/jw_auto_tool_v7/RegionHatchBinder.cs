/*
 * Links a hatch to a region by writing the region's handle into the hatch's XData under the
 * RegionLinker application, registering that name first when the drawing lacks it;
 * SELECTREGIONBYHATCH reads this record back.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace jw_auto_tool_v7
{
    public static class RegionHatchBinder
    {
        public static void BindRegionToHatch(Database db, Transaction tr, Hatch hatch, Autodesk.AutoCAD.DatabaseServices.Region region)
        {
            // 确保 RegAppTable 有我们的 AppName
            RegAppTable regAppTable = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForWrite);
            string appName = "RegionLinker";

            if (!regAppTable.Has(appName))
            {
                RegAppTableRecord regAppRec = new RegAppTableRecord();
                regAppRec.Name = appName;
                regAppTable.Add(regAppRec);
                tr.AddNewlyCreatedDBObject(regAppRec, true);
            }

            // 给填充打上 XData
            hatch.UpgradeOpen();
            // XData can only be set while the hatch is open for write, hence the upgrade just
            // before; it is put back to read after.
            hatch.XData = new ResultBuffer(
                new TypedValue(1001, appName),
                new TypedValue(1005, region.Handle.ToString()) // 用 Handle 字符串
            );
            hatch.DowngradeOpen();
        }
    }
}
