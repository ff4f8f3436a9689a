/*
 * Builds regions from the selected closed polylines in the current space. Valid polylines are
 * cloned and shifted so that the first one's start vertex sits at the origin, and the clones are
 * turned into regions. Each region is then shifted back by the same vector and appended. The
 * selected polylines themselves are only read, never changed.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;

public class SafeRegionCommand
{
    [CommandMethod("SafeRegion")]
    public static void CreateRegionSafely()
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Editor ed = doc.Editor;
        Database db = doc.Database;

        // 1. 选择对象
        PromptSelectionResult psr = ed.GetSelection();
        if (psr.Status != PromptStatus.OK)
        {
            ed.WriteMessage("\n请选择一个或多个闭合多段线！");
            return;
        }

        // The early returns below leave the transaction uncommitted, so nothing is added to the
        // drawing on those paths.
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(
                db.CurrentSpaceId, OpenMode.ForWrite);

            // Clones collected here are never added to the database; only the regions built from
            // them are appended below, and the clones are disposed once the regions are built.
            DBObjectCollection curves = new DBObjectCollection();
            Point3d basePoint = Point3d.Origin;

            // 2. 克隆多段线并平移到原点附近
            foreach (SelectedObject so in psr.Value)
            {
                if (so == null) continue;
                Polyline pl = tr.GetObject(so.ObjectId, OpenMode.ForRead) as Polyline;
                if (pl == null)
                {
                    ed.WriteMessage("\n非多段线对象已跳过。");
                    continue;
                }
                if (!pl.Closed)
                {
                    ed.WriteMessage($"\n对象 {pl.Handle} 未闭合，已跳过。");
                    continue;
                }
                // Only the first accepted polyline sets the base point, so every clone gets the
                // same shift.
                if (curves.Count == 0) basePoint = pl.GetPoint3dAt(0);

                Polyline clonedPl = pl.Clone() as Polyline;
                // Moves each clone by the negated base point. With a base point of (1000, 2000,
                // 0), a clone vertex at (1000, 2000, 0) lands on the origin.
                clonedPl.TransformBy(Matrix3d.Displacement(basePoint.GetAsVector().Negate()));
                curves.Add(clonedPl);
            }

            if (curves.Count == 0)
            {
                ed.WriteMessage("\n没有找到有效的闭合多段线，操作终止。");
                return;
            }

            // 3. 创建面域
            DBObjectCollection regions;
            // If CreateFromCurves throws, the finally block still disposes the clones and the
            // exception leaves the command.
            try { regions = Region.CreateFromCurves(curves); }
            finally { foreach (DBObject c in curves) c.Dispose(); }   // 克隆只用于建面域
            if (regions.Count == 0)
            {
                ed.WriteMessage("\n面域创建失败，可能存在自交或非法图元。");
                return;
            }

            // 4. 平移回原始位置
            Vector3d offset = basePoint.GetAsVector();
            foreach (DBObject dbo in regions)
            {
                if (dbo is Region reg)
                {
                    // Adds back the offset removed before CreateFromCurves, which restores the
                    // original coordinates. Objects in the result that are not a Region are
                    // skipped and never appended.
                    reg.TransformBy(Matrix3d.Displacement(offset));
                    btr.AppendEntity(reg);
                    tr.AddNewlyCreatedDBObject(reg, true);
                }
            }


            ed.WriteMessage($"\n已成功创建 {regions.Count} 个面域。\n");
            tr.Commit();

        }



    }
}
