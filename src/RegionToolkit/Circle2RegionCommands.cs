/*
 * Implements the CIRCLE2REG command, which turns selected circles into regions. The user first
 * selects circles and then answers a yes/no prompt about deleting them. A single locked
 * transaction then processes each selected circle in turn: it clones the circle, builds a region
 * from the clone, adds the region to model space and, if the user asked, erases the circle. The
 * success and failure counts gathered in the loop are reported when it ends.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace RegionToolkit
{
    /// <summary>
    /// 自定义命令类：
    /// 命令 “CIRCLE2REG” 的作用是遍历用户选择的 Circle，
    /// 将其克隆成 Region，添加到模型空间，并根据用户输入决定是否删除原始 Circle。
    /// </summary>
    public class Circle2RegionCommands : IExtensionApplication
    {
        public void Initialize() { }
        public void Terminate() { }

        [CommandMethod("CIRCLE2REG")]
        public void Circle2Region()
        {
            // ▪ 获取当前文档与数据库
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;

            // ▪ ① 提示用户先选择目标 Circle
            var filterValues = new TypedValue[]
            {
                new TypedValue((int)DxfCode.Start, "CIRCLE")   // 仅接受 Circle
            };
            var filter = new SelectionFilter(filterValues);

            var pso = new PromptSelectionOptions
            {
                MessageForAdding = "\n选择圆 (Circle)：",
                MessageForRemoval = "\n移除圆："
            };

            var psr = ed.GetSelection(pso, filter);
            // If the selection is cancelled or empty, the command returns before the document is
            // locked, so nothing changes.
            if (psr.Status != PromptStatus.OK)
                return;            // 用户按 RETURN / CANCEL -> 退出

            // ▪ ② 询问是否删除原 Circle
            bool deleteSource = false;

            var pkr = ed.GetString("\n转换后是否删除原 Circle？ [是/否] <否>：");

            // Only an OK prompt whose text equals "是" enables deletion. Any other answer, or a
            // cancelled prompt, keeps the default of false.
            if (pkr.Status == PromptStatus.OK &&
                pkr.StringResult.Equals("是", StringComparison.OrdinalIgnoreCase))
            {
                deleteSource = true;
            }

            int success = 0, failed = 0;

            // The document lock and the single transaction make all the conversions commit
            // together. An exception before Commit disposes the transaction uncommitted, which
            // rolls everything back.
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // ▪ 打开模型空间
                var ms = (BlockTableRecord)tr
                    .GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db),
                               OpenMode.ForWrite);

                // ▪ 用集合存放克隆出的 Curve，供生成 Region 使用
                var regionCol = new DBObjectCollection();

                foreach (ObjectId id in psr.Value.GetObjectIds())
                {
                    // ③ 打开 Circle、克隆、生成 Region
                    var srcCircle = tr.GetObject(id, OpenMode.ForRead) as Circle;
                    if (srcCircle == null) { failed++; continue; }

                    // 克隆得到 Curve
                    regionCol.Clear();
                    // The collection is cleared on every pass, so CreateFromCurves sees exactly
                    // one curve: the clone of the current circle.
                    regionCol.Add((Curve)srcCircle.Clone());

                    // 通过 Curve 列表创建 Region（返回期望为 1 个元素）
                    var genCol = Region.CreateFromCurves(regionCol);
                    // The clone never joins the database, so it is disposed here once the regions
                    // have been built.
                    regionCol[0].Dispose();   // 克隆的圆已用完
                    // A circle that yields no region is counted as failed and is not erased.
                    if (genCol.Count == 0) { failed++; continue; }

                    // Only the first generated region is used; any extra returned objects are not
                    // added to model space and are disposed.
                    var region = (Region)genCol[0];
                    for (int i = 1; i < genCol.Count; i++) genCol[i].Dispose();
                    ms.AppendEntity(region);
                    tr.AddNewlyCreatedDBObject(region, true);
                    success++;

                    // ④ 如需删除原 Circle
                    if (deleteSource)
                    {
                        // The circle was opened for read, so it must be upgraded before Erase.
                        // Because this runs after AppendEntity, a source circle is erased only
                        // when its region was added.
                        srcCircle.UpgradeOpen();
                        srcCircle.Erase(true);        // 真正擦除
                    }
                }

                tr.Commit();
            }

            // For example, with three circles where one yields no region, the message reports 2
            // succeeded and 1 failed.
            ed.WriteMessage($"\n⇢ 转换完成：成功 {success}，失败 {failed}。");
        }
    }
}
