/*
 * Adds the TL_DRAWLINE command, which asks for two points and adds a Line between them to model
 * space inside a locked document and a single transaction.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace RegionToolkit
{
    /// <summary>
    /// 简单的直线绘制命令，用于测试
    /// </summary>
    public class DrawSimpleLineCommand
    {
        [CommandMethod("TL_DRAWLINE")]
        public void TL_DrawLine()
        {
            Document acDoc = Application.DocumentManager.MdiActiveDocument;
            // With no active document there is no editor to prompt, so the command does nothing.
            if (acDoc == null) return;
            
            Editor ed = acDoc.Editor;
            Database db = acDoc.Database;
            
            // 获取起点
            PromptPointResult startResult = ed.GetPoint("\n指定第一点: ");
            // Cancelling either prompt ends the command before any lock or transaction is opened.
            if (startResult.Status != PromptStatus.OK) return;
            
            // 获取终点
            PromptPointOptions endOptions = new PromptPointOptions("\n指定第二点: ") { UseBasePoint = true };
            // UseBasePoint with the first point as BasePoint draws a rubber-band line from it
            // while the second point is picked.
            endOptions.BasePoint = startResult.Value;
            PromptPointResult endResult = ed.GetPoint(endOptions);
            if (endResult.Status != PromptStatus.OK) return;
            
            // 绘制直线
            using (acDoc.LockDocument())
            {
                // The document lock is held around the whole transaction and released only after
                // Commit.
                using (Transaction acTrans = db.TransactionManager.StartTransaction())
                {
                    // The line always goes to model space, whatever layout is current.
                    BlockTableRecord acBlkTblRec = (BlockTableRecord)acTrans.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    
                    // The using block disposes only the managed wrapper at its end; by then the
                    // transaction has handed the entity to the database.
                    using (Line acLine = new Line(startResult.Value, endResult.Value))
                    {
                        acBlkTblRec.AppendEntity(acLine);
                        acTrans.AddNewlyCreatedDBObject(acLine, true);
                    }
                    
                    acTrans.Commit();
                }
            }
            
            // The message is written after the lock and transaction are released.
            ed.WriteMessage("\n已绘制直线。");
        }
    }
}
