/*
 * Runs a PLINE on behalf of TL_HCD (length) or TL_HMJ (area) and then tags the result. StartPline
 * attaches command-event handlers, sets two static flags and queues PLINE. When PLINE ends,
 * OnCommandEnded asks for a name, picks the last entity, and sums its length or area. It writes
 * the name and the total as XData and refreshes the region panel. When PLINE is cancelled or
 * fails, OnCommandTerminated reports it. Every handler path ends in Detach, so each command run
 * listens for exactly one PLINE outcome.
 */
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
        /// Set only while TL_HCD or TL_HMJ is waiting for its own PLINE, so the handlers ignore PLINE runs
        /// started for any other reason.
        /// </summary>
        private static bool s_waitingForPline;

        /// <summary>True when the PLINE was started by TL_HMJ (area), false for TL_HCD (length).</summary>
        private static bool s_area;
        /// <summary>
        /// Prefix used in every message; it follows s_area, which keeps its value after Detach.
        /// </summary>
        private static string Tag => s_area ? "TL_HMJ" : "TL_HCD";

        // ========= 命令入口 =========
        [CommandMethod("TL_HCD", CommandFlags.Modal)]
        public void TL_HCD()
        {
            StartPline(false, "\n[TL_HCD] 请按提示绘制多段线，右键/Enter 结束。");
        }

        // ========= 画面积：闭合多段线的面积写入 TL_HMJ =========
        [CommandMethod("TL_HMJ", CommandFlags.Modal)]
        public void TL_HMJ()
        {
            StartPline(true, "\n[TL_HMJ] 请按提示绘制闭合多段线，输入 C 闭合。");
        }

        /// <summary>
        /// Detaching first keeps handlers from an earlier, unfinished run from being attached
        /// twice. The flags are set before PLINE is queued, so they are already in place when its
        /// events fire.
        /// </summary>
        private static void StartPline(bool area, string hint)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            // 清理上一轮残留处理器
            Detach(doc);

            // 绑定监听
            doc.CommandEnded += OnCommandEnded;
            // Cancel and failure share one handler because both only report the outcome and
            // detach.
            doc.CommandCancelled += OnCommandTerminated;
            doc.CommandFailed += OnCommandTerminated;

            s_waitingForPline = true;
            s_area = area;
            ed.WriteMessage(hint);

            // 先取消可能正在运行的命令，再发送 PLINE
            const string seq = "\u0003\u0003_.PLINE ";
            // The escape characters cancel up to two nested commands. The underscore-dot prefix
            // asks for the built-in English PLINE, and the trailing space acts as Enter. The
            // string runs once the current command returns control.
            doc.SendStringToExecute(seq, true, false, true);
        }

        // ========= PLINE 完成后处理 =========
        private static void OnCommandEnded(object sender, CommandEventArgs e)
        {
            var doc = sender as Document;
            if (doc == null) return;

            // Without this flag, any PLINE the user runs later would be named and tagged too.
            if (!s_waitingForPline) return;
            if (!string.Equals(e.GlobalCommandName, "PLINE", StringComparison.OrdinalIgnoreCase)) return;

            var ed = doc.Editor;
            string defaultName = s_area ? "未命名面积" : "未命名长度线";
            string app = s_area ? "TL_HMJ" : "LENGTH_DRAW";

            try
            {
                // 询问名称（回车使用默认值）
                var pso = new PromptStringOptions("\n请输入该多段线名称（直接回车使用默认名称）：")
                {
                    AllowSpaces = true,
                    DefaultValue = defaultName,
                    UseDefaultValue = true
                };
                var namePr = ed.GetString(pso);
                // A typed, non-blank name is used as given. Blank input or a cancelled prompt
                // falls back to the default, so typing only spaces gives, for example, "未命名长度线" in
                // length mode.
                string name = namePr.Status == PromptStatus.OK ? 
                    (string.IsNullOrWhiteSpace(namePr.StringResult) ? defaultName : namePr.StringResult) : 
                    defaultName;
                
                // Only a non-OK prompt status gets this notice; blank input is replaced by the
                // default without a message.
                if (namePr.Status != PromptStatus.OK)
                {
                    ed.WriteMessage("\n[{0}] 使用默认名称：{1}", Tag, defaultName);
                }

                // 选取最后一个对象
                var ssPr = ed.SelectLast();
                // SelectLast returns the last entity added to the drawing, which is the new
                // polyline only if PLINE created one.
                if (ssPr.Status != PromptStatus.OK || ssPr.Value == null || ssPr.Value.Count == 0)
                {
                    ed.WriteMessage("\n[{0}] 未获取到刚绘制的对象。", Tag);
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
                            // In area mode a polyline adds its Area, and otherwise its Length;
                            // several selected items are summed into one total.
                            totalLen += s_area ? pl.Area : pl.Length;
                        }
                        else if (ent is Curve cv) // 兼容 Arc/Line/Spline 等
                        {
                            // Non-polyline curves add their full length, which is the distance at
                            // the end parameter, in either mode. A curve whose length query throws
                            // adds nothing.
                            try
                            {
                                // GetDistanceAtParameter 兼容各种曲线类型
                                totalLen += cv.GetDistanceAtParameter(cv.EndParam);
                            }
                            catch { /* 某些曲线可能获取长度失败，忽略 */ }
                        }
                    }
                    // Commits the read-only pass before a second transaction reopens the same
                    // entities for writing.
                    tr.Commit();
                }

                ed.WriteMessage("\n[{0}] 名称：{1}，{2}：{3:F3}", Tag, name, s_area ? "面积" : "长度", totalLen);

                // 将名称与长度写入 XData
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // 确保注册应用程序
                    EnsureRegApp(db, app);
                    
                    // 为每个选中的实体添加XData
                    var ss = ssPr.Value;
                    foreach (SelectedObject so in ss)
                    {
                        if (so == null) continue;
                        // Opening for write happens only after the total is known, because every
                        // entity receives the same total.
                        var ent = tr.GetObject(so.ObjectId, OpenMode.ForWrite) as Entity;
                        if (ent == null) continue;
                        
                        using (var rb = new ResultBuffer(
                            new TypedValue(1001, app),
                            new TypedValue(1000, name),
                            new TypedValue(1040, totalLen)
                        ))
                        {
                            // Setting XData replaces this entity's LENGTH_DRAW (or TL_HMJ) group with
                            // these three values: the app name (1001), the name string (1000) and the
                            // total length (or area) as a real (1040).
                            ent.XData = rb;
                        }
                    }
                    // Without this commit the XData is discarded; any exception before it reaches
                    // the outer catch and is only reported.
                    tr.Commit();
                }

                // 刷新面板
                try
                {
                    // A null panel means there is nothing to refresh; the saved XData does not
                    // depend on the panel.
                    var panel = RegionToolkit.RegionCommands.GetCurrentPanel();
                    if (panel != null)
                    {
                        panel.RefreshData();
                        ed.WriteMessage("\n[{0}] 数据已添加到RegionPanel中，请查看面板", Tag);
                    }
                }
                catch (System.Exception panelEx)
                {
                    ed.WriteMessage("\n[{0}] 刷新面板时出错：{1}，但{2}数据已保存", Tag, panelEx.Message, s_area ? "面积" : "长度");
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n[{0}] 发生错误：{1}", Tag, ex.Message);
            }
            finally
            {
                // Runs on every exit, including the early return after SelectLast, so the handlers
                // never outlive this PLINE.
                Detach(doc);
            }
        }
        
        /// <summary>
        /// XData may only carry an application name that is registered in the RegAppTable. This
        /// adds the record when it is missing, using its own transaction nested inside the
        /// caller's, before any XData is set.
        /// </summary>
        private static void EnsureRegApp(Database db, string appName)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var regAppTable = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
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

            // Uses the same guards as OnCommandEnded, so cancelled commands other than this PLINE
            // are ignored.
            if (!s_waitingForPline) return;
            if (!string.Equals(e.GlobalCommandName, "PLINE", StringComparison.OrdinalIgnoreCase)) return;

            try
            {
                var ed = doc.Editor;
                ed.WriteMessage("\n[{0}] 绘制已取消或失败。", Tag);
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
            // Removing a handler that is not attached has no effect, so Detach can be called
            // whether or not a run is pending.
            s_waitingForPline = false;
        }
    }
}
