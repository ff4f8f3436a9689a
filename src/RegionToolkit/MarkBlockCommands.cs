/*
 * Builds a marker block of a circle and a tick polyline, then inserts references to it into model
 * space. TLDMAKEBLOCK must run first in a drawing. It creates the definition once and leaves an
 * existing one untouched. TLDINSMARK refuses to insert until that definition exists. The BlockName
 * constant is the only link between the two commands.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;

namespace RegionToolkit
{
    public class MarkBlockCommands
    {
        private const string BlockName = "FENTAREL_MARK"; 

        [CommandMethod("TLDMAKEBLOCK")]
        public void CreateMarkerBlock()
        {
            Database db = HostApplicationServices.WorkingDatabase;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                // An existing definition is kept as is, so changes to the geometry below do not
                // reach drawings that already hold the block.
                if (bt.Has(BlockName)) { tr.Commit(); return; }

                bt.UpgradeOpen();
                // The origin at 0,0 is the insertion base point, so the circle's centre lands on
                // the picked point.
                BlockTableRecord btr = new BlockTableRecord { Name = BlockName, Origin = Point3d.Origin };
                bt.Add(btr);
                tr.AddNewlyCreatedDBObject(btr, true);

                // 圆（25 半径）
                Circle circle = new Circle(Point3d.Origin, Vector3d.ZAxis, 25);
                btr.AppendEntity(circle);
                tr.AddNewlyCreatedDBObject(circle, true);

                // 勾
                Polyline tick = new Polyline();
                // The tick runs from (-10,0) down to (-3,-8) and up to (16,15). Its farthest
                // vertex is about 21.9 from the centre, inside the radius 25. Zero bulge and
                // widths give straight thin segments.
                tick.AddVertexAt(0, new Point2d(-10, 0), 0, 0, 0);
                tick.AddVertexAt(1, new Point2d(-3, -8), 0, 0, 0);
                tick.AddVertexAt(2, new Point2d(16, 15), 0, 0, 0);
                btr.AppendEntity(tick);
                tr.AddNewlyCreatedDBObject(tick, true);

                tr.Commit();
            }
        }

        [CommandMethod("TLDINSMARK")]
        public void InsertMarker()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db  = doc.Database;
            Editor   ed  = doc.Editor;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                if (!bt.Has(BlockName))
                {
                    ed.WriteMessage("\n未找到块定义，请先执行 TLDMAKEBLOCK。");
                    // Returning here disposes the transaction uncommitted, which only drops the
                    // read of the block table.
                    return;
                }

                PromptPointResult ppr = ed.GetPoint("\n指定插入点: ");
                if (ppr.Status != PromptStatus.OK) return;

                // Model space is opened for write only after a point has been given.
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace],
                                                                     OpenMode.ForWrite);
                // Inserted at scale 1 and rotation 0, with the picked point turned from the
                // current UCS into world coordinates.
                BlockReference br = new BlockReference(ppr.Value.TransformBy(ed.CurrentUserCoordinateSystem), bt[BlockName]);
                ms.AppendEntity(br);
                tr.AddNewlyCreatedDBObject(br, true);
                tr.Commit();
            }
        }
    }
}
