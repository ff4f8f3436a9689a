/*
 * Lets the user pick a region through a temporary solid. The first selected region is cloned and
 * extruded into a Solid3d in the current space, and that solid carries XData naming the region's
 * handle. The first transaction is committed so the solid exists for the entity prompt. After the
 * pick, a second transaction reads the handle back, turns it into an ObjectId and makes the region
 * the implied selection. The temporary solid is erased whether the pick is cancelled or made.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;

namespace jw_auto_tool_v7
{
    public class RegionFacePicker
    {
        private const string AppName = "RegionFacePicker";

        [CommandMethod("PickRegionByFace")]
        public void PickRegionByFace()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // 选择 REGION
            PromptSelectionOptions pso = new PromptSelectionOptions
            {
                MessageForAdding = "\n请选择要拾取的 Region："
            };
            SelectionFilter filter = new SelectionFilter(new TypedValue[]
            {
                new TypedValue((int)DxfCode.Start, "REGION")
            });
            PromptSelectionResult psr = ed.GetSelection(pso, filter);
            if (psr.Status != PromptStatus.OK)
                return;

            ObjectId faceSolidId = ObjectId.Null;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                // Only the first object of the selection is used; the filter on DXF type REGION is
                // what makes this cast hold.
                Autodesk.AutoCAD.DatabaseServices.Region region =
                    (Autodesk.AutoCAD.DatabaseServices.Region)tr.GetObject(psr.Value[0].ObjectId, OpenMode.ForRead);

                // The extrusion works on a clone that is never added to the database, so disposing
                // it at the end of the block leaves the user's region as it was.
                using (Autodesk.AutoCAD.DatabaseServices.Region clone = (Autodesk.AutoCAD.DatabaseServices.Region)region.Clone())
                {
                    // 挤出为 3D Solid
                    Solid3d solid = new Solid3d();
                    solid.SetDatabaseDefaults();
                    // Height 1.0 with a taper angle of 0.0 gives a straight prism one drawing unit
                    // thick over the region's outline.
                    solid.Extrude(clone, 1.0, 0.0);

                    // 加入图形数据库
                    btr.AppendEntity(solid);
                    tr.AddNewlyCreatedDBObject(solid, true);
                    faceSolidId = solid.ObjectId;

                    // 打 XData
                    RegAppTable regAppTable = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForWrite);
                    if (!regAppTable.Has(AppName))
                    {
                        RegAppTableRecord regAppRec = new RegAppTableRecord { Name = AppName };
                        regAppTable.Add(regAppRec);
                        tr.AddNewlyCreatedDBObject(regAppRec, true);
                    }

                    // Layout the lookup below depends on by position: index 0 is the application
                    // name, index 1 the region handle as a hexadecimal string.
                    ResultBuffer rb = new ResultBuffer(
                        new TypedValue((int)DxfCode.ExtendedDataRegAppName, AppName),
                        new TypedValue((int)DxfCode.ExtendedDataHandle, region.ObjectId.Handle.ToString())
                    );
                    solid.XData = rb;
                }

                tr.Commit();
            }

            // 拾取临时实体
            PromptEntityOptions peo = new PromptEntityOptions("\n请选择辅助实体以反选 Region：");
            peo.SetRejectMessage("\n必须选择实体！");
            peo.AddAllowedClass(typeof(Solid3d), false);

            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK)
            {
                // 取消拾取时也删除临时实体
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    tr.GetObject(faceSolidId, OpenMode.ForWrite).Erase();
                    tr.Commit();
                }
                return;
            }

            bool selected = false;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DBObject obj = tr.GetObject(per.ObjectId, OpenMode.ForRead);
                if (obj is Solid3d s)
                {
                    ResultBuffer xdata = s.GetXDataForApplication(AppName);
                    if (xdata != null)
                    {
                        string handleStr = xdata.AsArray()[1].Value as string;
                        // Handle.ToString gives hexadecimal digits, so base 16 restores the
                        // number; GetObjectId is told not to create an entry for an unknown
                        // handle.
                        Handle regionHandle = new Handle(Convert.ToInt64(handleStr, 16));
                        ObjectId regionId = db.GetObjectId(false, regionHandle, 0);
                        ed.SetImpliedSelection(new ObjectId[] { regionId });
                        selected = true;
                    }
                }
                // Only the temporary solid made above is erased, whichever solid was picked; the
                // user's own solids stay.
                tr.GetObject(faceSolidId, OpenMode.ForWrite).Erase();

                tr.Commit();
            }

            ed.WriteMessage(selected ? "\n操作完成：已通过实体拾取反选 Region。" : "\n所选实体没有关联 Region。");
        }
    }
}
