using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace TL_HCD_Plugin
{
    public class LengthCommands
    {
        /// <summary>
        /// Set only while TL_HCD is waiting for its own PLINE, so the handlers ignore PLINE runs
        /// started for any other reason.
        /// </summary>
        private static bool s_waitingForPline;

        // ========= 命令入口 =========
        [CommandMethod("TL_HCD", CommandFlags.Modal)]
        public void TL_HCD()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            // 清理上一轮残留处理器
            Detach(doc);

            // 绑定监听
            doc.CommandEnded += OnCommandEnded;
            doc.CommandCancelled += OnCommandTerminated;
            doc.CommandFailed += OnCommandTerminated;

            s_waitingForPline = true;
            ed.WriteMessage("\n[TL_HCD] 请按提示绘制多段线，右键/Enter 结束。");

            // 先取消可能正在运行的命令，再发送 PLINE
            const string seq = "\u0003\u0003_.PLINE ";
            doc.SendStringToExecute(seq, true, false, true);
        }

        // ========= PLINE 完成后处理 =========
        private static void OnCommandEnded(object sender, CommandEventArgs e)
        {
            var doc = sender as Document;
            if (doc == null) return;

            if (!s_waitingForPline) return;
            // GlobalCommandName is the English name, so this check also matches localized builds.
            if (!string.Equals(e.GlobalCommandName, "PLINE", StringComparison.OrdinalIgnoreCase)) return;

            var ed = doc.Editor;

            try
            {
                // 询问名称（回车使用默认值）
                var pso = new PromptStringOptions("\n请输入该多段线名称（直接回车使用默认名称）：")
                {
                    AllowSpaces = true,
                    DefaultValue = "未命名长度线",
                    UseDefaultValue = true
                };
                var namePr = ed.GetString(pso);
                // A cancelled or empty reply falls back to the default name, so every branch
                // continues with a non-empty name.
                string name = namePr.Status == PromptStatus.OK ? 
                    (string.IsNullOrWhiteSpace(namePr.StringResult) ? "未命名长度线" : namePr.StringResult) : 
                    "未命名长度线";
                
                if (namePr.Status != PromptStatus.OK)
                {
                    ed.WriteMessage("\n[TL_HCD] 使用默认名称：未命名长度线");
                }

                // 选取最后一个对象
                var ssPr = ed.SelectLast();
                if (ssPr.Status != PromptStatus.OK || ssPr.Value == null || ssPr.Value.Count == 0)
                {
                    ed.WriteMessage("\n[TL_HCD] 未获取到刚绘制的对象。");
                    return;
                }

                // 计算长度（Polyline / Arc / Line / Spline 等 Curve）
                double totalLen = 0.0;
                var db = doc.Database;

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ss = ssPr.Value;
                    foreach (SelectedObject so in ss)
                    {
                        if (so == null) continue;
                        var ent = tr.GetObject(so.ObjectId, OpenMode.ForRead) as Entity;
                        if (ent == null) continue;

                        if (ent is Polyline pl)
                        {
                            totalLen += pl.Length;
                        }
                        else if (ent is Curve cv) // 兼容 Arc/Line/Spline 等
                        {
                            try
                            {
                                // GetDistanceAtParameter 兼容各种曲线类型
                                double len = cv.GetDistanceAtParameter(cv.EndParam);
                                totalLen += len;
                            }
                            catch { /* 某些曲线可能获取长度失败，忽略 */ }
                        }
                    }
                    tr.Commit();
                }

                // totalLen adds up all selected curves; when the selection holds one entity this
                // is just its own length.
                ed.WriteMessage("\n[TL_HCD] 名称：{0}，长度：{1:F3}", name, totalLen);

                // 将名称与长度写入 XData
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // 确保注册应用程序
                    EnsureRegApp(db, "LENGTH_DRAW");
                    
                    // 为每个选中的实体添加XData
                    var ss = ssPr.Value;
                    foreach (SelectedObject so in ss)
                    {
                        if (so == null) continue;
                        var ent = tr.GetObject(so.ObjectId, OpenMode.ForWrite) as Entity;
                        if (ent == null) continue;
                        
                        using (var rb = new ResultBuffer(
                            new TypedValue(1001, "LENGTH_DRAW"),
                            new TypedValue(1000, name),
                            new TypedValue(1040, totalLen)
                        ))
                        {
                            // Setting XData replaces this entity's LENGTH_DRAW group with these
                            // three values: the app name (1001), the name string (1000) and the
                            // total length as a real (1040).
                            ent.XData = rb;
                        }
                    }
                    tr.Commit();
                }

                // 刷新面板
                try
                {
                    var panel = RegionToolkit.RegionCommands.GetCurrentPanel();
                    if (panel != null)
                    {
                        panel.RefreshData();
                        ed.WriteMessage("\n[TL_HCD] 数据已添加到RegionPanel中，请查看面板");
                    }
                }
                catch (System.Exception panelEx)
                {
                    ed.WriteMessage("\n[TL_HCD] 刷新面板时出错：{0}，但长度数据已保存", panelEx.Message);
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n[TL_HCD] 发生错误：{0}", ex.Message);
            }
            finally
            {
                // Always unsubscribes and clears the flag, even after an error, so later PLINE
                // commands are not handled.
                Detach(doc);
            }
        }
        
        private static void EnsureRegApp(Database db, string appName)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var regAppTable = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
                // XData may use only registered application names, so the name is added just once
                // when it is missing.
                if (!regAppTable.Has(appName))
                {
                    regAppTable.UpgradeOpen();
                    var record = new RegAppTableRecord { Name = appName };
                    regAppTable.Add(record);
                    tr.AddNewlyCreatedDBObject(record, true);
                }
                tr.Commit();
            }
        }

        // ========= 异常/中断处理 =========
        private static void OnCommandTerminated(object sender, CommandEventArgs e)
        {
            var doc = sender as Document;
            if (doc == null) return;

            if (!s_waitingForPline) return;
            if (!string.Equals(e.GlobalCommandName, "PLINE", StringComparison.OrdinalIgnoreCase)) return;

            try
            {
                var ed = doc.Editor;
                ed.WriteMessage("\n[TL_HCD] 绘制已取消或失败。");
            }
            finally
            {
                Detach(doc);
            }
        }

        // ========= 清理 =========
        private static void Detach(Document doc)
        {
            if (doc == null) return;
            doc.CommandEnded -= OnCommandEnded;
            doc.CommandCancelled -= OnCommandTerminated;
            doc.CommandFailed -= OnCommandTerminated;
            s_waitingForPline = false;
        }
    }
}
