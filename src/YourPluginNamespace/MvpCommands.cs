/*
 * Defines two solid-modelling commands that share one pattern. Each picks a closed polyline or a
 * Region, reads distances, explodes the outline into curves and builds a region from them. It then
 * extrudes the first region into a Solid3d in the current space. M-CUSHION extrudes from the
 * outline's own level. M-FOUNDATION first lifts the region by the cushion thickness, so with equal
 * thicknesses the foundation starts where the cushion ends.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;

namespace YourPluginNamespace
{
    public class MvpCommands
    {
        [CommandMethod("M-CUSHION")]
        public void ModelCushion()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // 选择闭合轮廓
            var opts = new PromptEntityOptions("\n请选择垫层轮廓（闭合多段线或 Region）：");
            // The reject message has to be set before AddAllowedClass is called.
            opts.SetRejectMessage("\n必须选择闭合轮廓！");
            // Passing true admits only the exact class, so types derived from Polyline or Region
            // are refused at the prompt.
            opts.AddAllowedClass(typeof(Polyline), true);
            opts.AddAllowedClass(typeof(Region), true);
            var entRes = ed.GetEntity(opts);
            if (entRes.Status != PromptStatus.OK) return;

            // 输入厚度
            var tres = ed.GetDistance(new PromptDistanceOptions("\n请输入垫层厚度：")
            {
                DefaultValue = 0.1,
                AllowNone = false
            });
            if (tres.Status != PromptStatus.OK) return;
            double thickness = tres.Value;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Entity ent = tr.GetObject(entRes.ObjectId, OpenMode.ForRead) as Entity;

                // 如果是多段线，先转成 Region
                DBObjectCollection curves = new DBObjectCollection();
                if (ent is Polyline pl)
                {
                    // Exploding a polyline yields its line and arc segments as separate curves,
                    // none of which are added to the database.
                    pl.Explode(curves);
                }
                else
                {
                    // A selected Region is exploded into its boundary curves, which CreateFromCurves accepts.
                    ent.Explode(curves);
                }
                // Several closed loops can give several regions, but only the first is used below.
                var regs = Region.CreateFromCurves(curves);
                if (regs.Count == 0)
                {
                    ed.WriteMessage("\n无法从所选对象创建 Region。");
                    // Returning here leaves the transaction uncommitted, so the drawing is
                    // unchanged.
                    return;
                }
                Region reg = regs[0] as Region;
                reg.SetDatabaseDefaults();

                // 沿面域法向拉伸
                Solid3d solid = new Solid3d();
                solid.SetDatabaseDefaults();
                // Extrudes along the region's normal by the entered thickness. For an outline at
                // Z=0 whose normal points up and a thickness of 0.1, the solid spans Z 0 to 0.1.
                solid.Extrude(reg, thickness, 0); 
                // 第三个参数 0 ＝ 锥角

                // 把新实体加到当前空间
                var btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                btr.AppendEntity(solid);
                tr.AddNewlyCreatedDBObject(solid, true);

                // 非 Region 轮廓生成的临时面域：加入后删除
                if (!(ent is Region))
                {
                    // The region from a polyline outline is appended and then erased within the
                    // same transaction. For a Region outline, the region rebuilt from its boundary
                    // is never added to the database.
                    btr.AppendEntity(reg);
                    tr.AddNewlyCreatedDBObject(reg, true);
                    reg.Erase();
                }

                tr.Commit();
            }

            ed.WriteMessage("\n垫层模型已创建。");
        }

        [CommandMethod("M-FOUNDATION")]
        public void ModelFoundation()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            //––– 1. 选择“基础轮廓”（闭合多段线或 Region） –––
            var opts = new PromptEntityOptions(
                "\n请选择基础轮廓（闭合多段线或 Region）：");
            opts.SetRejectMessage("\n必须选择闭合轮廓！");
            opts.AddAllowedClass(typeof(Polyline), true);
            opts.AddAllowedClass(typeof(Region), true);
            var outlineRes = ed.GetEntity(opts);
            if (outlineRes.Status != PromptStatus.OK) return;

            //––– 2. 输入基础厚度 –––
            var thickOpts = new PromptDistanceOptions(
                "\n请输入基础高度：")
            {
                DefaultValue = 0.5,
                AllowNone = false
            };
            var tres = ed.GetDistance(thickOpts);
            if (tres.Status != PromptStatus.OK) return;
            double thick = tres.Value;

            //––– 3. 输入垫层毛坯厚度（从底面往下） –––
            var padOpts = new PromptDistanceOptions(
                "\n请输入垫层厚度（基础底面标高偏移）：")
            {
                DefaultValue = 0.1,
                AllowNone = false
            };
            var pres = ed.GetDistance(padOpts);
            if (pres.Status != PromptStatus.OK) return;
            double padThick = pres.Value;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                //—— 4. 从所选轮廓创建 Region ——
                var ent = tr.GetObject(outlineRes.ObjectId, OpenMode.ForRead) as Entity;
                DBObjectCollection crvs = new DBObjectCollection();
                if (ent is Polyline pl) pl.Explode(crvs);
                else ent.Explode(crvs);

                var regs = Region.CreateFromCurves(crvs);
                if (regs.Count == 0)
                {
                    ed.WriteMessage("\n无法从所选对象创建 Region。");
                    return;
                }
                Region reg = regs[0] as Region;
                reg.SetDatabaseDefaults();

                //—— 5. 将 Region 上移到基础底面标高 —— 
                reg.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, padThick)));

                //—— 6. 直接拉伸成 3D 基础实体 ——
                Solid3d baseSolid = new Solid3d();
                baseSolid.SetDatabaseDefaults();
                // Because of the lift above, an outline at Z=0 with an upward normal and entries
                // of 0.5 and 0.1 gives a solid from Z 0.1 to 0.6. That is the top of an M-CUSHION
                // solid of thickness 0.1 built on the same outline.
                baseSolid.Extrude(reg,
                                  thick,   // 正厚度
                                  0);     // 锥角

                //—— 7. 添加到当前空间，临时面域加入后删除 —— 
                var btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                btr.AppendEntity(baseSolid);
                tr.AddNewlyCreatedDBObject(baseSolid, true);

                // Unlike M-CUSHION, the lifted region is always appended and erased, whether the
                // outline was a polyline or a Region.
                btr.AppendEntity(reg);
                tr.AddNewlyCreatedDBObject(reg, true);
                reg.Erase();

                tr.Commit();
            }

            // The message holds only when a cushion of the same thickness was built under the same
            // outline; this command creates no cushion itself.
            ed.WriteMessage("\n基础模型已创建，已自动放置在垫层之上。");
        }
    }
}
