/*
 * Tags AutoCAD regions with a name stored as extended data, then finds every tagged region by that
 * name. NAMEREGION has the user pick one region and either choose a numbered entry from the fixed
 * list or type a custom name. It then registers the application name and writes the XData.
 * SELECTREGIONBYNAME offers the same list as keywords, selects regions through a filter on that
 * application and name, then sums and reports their area. Both commands share AppName and
 * PredefinedNames, and the list order decides which number maps to which name.
 */
using System;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace RegionNamePlugin
{
    public class RegionNameCommands : IExtensionApplication
    {
        /// <summary>
        /// Heads every XData buffer written here and is also a condition in the selection filter,
        /// so regions written under another value would not be found by SELECTREGIONBYNAME.
        /// </summary>
        private const string AppName = "REGION_NAME";

        // ----------- 插件启动时 -----------
        public void Initialize()
        {
            // 启动时可能没有打开的图形；NAMEREGION 运行时会再注册
            if (Application.DocumentManager.MdiActiveDocument != null) RegisterRegApp();
        }

        public void Terminate() { }

        /// <summary>
        /// NAMEREGION numbers these from 1 in this order and SELECTREGIONBYNAME adds them as
        /// keywords in the same order, so reordering changes what each number means.
        /// </summary>
        private static readonly string[] PredefinedNames = {
            "600*300*50芝麻白荔枝面花岗岩",
            "600*300*50芝麻灰荔枝面花岗岩",
            "600*300*50芝麻黑荔枝面花岗岩",
            "900*300*50荥经红荔枝面花岗岩",
            "600*300*50荥经红荔枝面花岗岩",
            "80厚(浅灰色)4-6粒径天然花岗石露骨料地面",
            "300宽80厚(米白色)4-6粒径天然花岗石露骨料地面",
            "80厚(中灰色)4-6粒径天然花岗石露骨料地面"
        };

        // ----------- 命令：NAMEREGION -----------
        [CommandMethod("NAMEREGION")]
        public void NameRegion()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // 1. 选择要写名称的面域
            PromptEntityOptions peo = new PromptEntityOptions("\n请选择一个面域：");
            // The reject message is set before AddAllowedClass, an order the AutoCAD prompt API
            // requires.
            peo.SetRejectMessage("\n对象必须是 REGION");
            // With exactMatch true only Region itself is accepted, not derived classes; any other
            // pick shows the reject message and prompts again.
            peo.AddAllowedClass(typeof(Region), exactMatch: true);
            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return;

            // 2. 让用户选名称
            ed.WriteMessage("\n可选名称：");
            for (int i = 0; i < PredefinedNames.Length; i++)
                ed.WriteMessage($"\n  {i + 1}. {PredefinedNames[i]}");

            // The {0} placeholder is filled with the list length; with 8 names the prompt reads 1-8.
            PromptIntegerOptions pio = new PromptIntegerOptions(string.Format("\n输入编号 (1-{0}) 或 0 自定义名称: ", PredefinedNames.Length));
            pio.AllowNone = false;
            // Zero is the custom-name choice, so it has to be allowed explicitly; with AllowNone
            // false a bare Enter does not count as an answer.
            pio.AllowZero = true;
            pio.LowerLimit = 0;
            pio.UpperLimit = PredefinedNames.Length;
            // The options are passed whole, so a value outside 0 to the list length is refused and
            // asked again.
            PromptIntegerResult pir = ed.GetInteger(pio);
            if (pir.Status != PromptStatus.OK) return;

            string chosen;
            // With the eight names, input 0 leads to the free-text prompt and input 3 picks the
            // third name.
            if (pir.Value == 0)            // 自定义
            {
                PromptResult prStr = ed.GetString("\n请输入自定义名称：");
                if (prStr.Status != PromptStatus.OK) return;
                chosen = prStr.StringResult;
            }
            else
            {
                // Entry 1 maps to index 0.
                chosen = PredefinedNames[pir.Value - 1];
            }

            // XData can only be attached under a registered application name. Registering here
            // covers drawings opened after load, which Initialize never saw. It runs and commits
            // in its own transaction before the write below starts.
            RegisterRegApp();

            // 3. 写 XData
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Region region = (Region)tr.GetObject(per.ObjectId, OpenMode.ForWrite);

                // The buffer is the application name as group 1001 followed by one string as group
                // 1000, the same pair the selection filter lists.
                ResultBuffer rb = new ResultBuffer(
                    new TypedValue(1001, AppName),
                    new TypedValue(1000, chosen));

                // The region was opened ForWrite above, which setting XData requires.
                region.XData = rb;
                rb.Dispose();
                // Without Commit, disposing the transaction at the end of the using block would
                // roll the XData change back.
                tr.Commit();
            }

            ed.WriteMessage($"\n已写入名称：{chosen}");
        }

        [CommandMethod("SELECTREGIONBYNAME")]
        public void SelectRegionByName()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed   = doc.Editor;
            Database db = doc.Database;

            // 1. 下拉框
            PromptKeywordOptions pko = new PromptKeywordOptions("\n选择或输入面域名称")
            {
                AllowNone = false,
                AllowArbitraryInput = true   // 自定义名称（NAMEREGION 选项 0）也可输入
            };
            // Every predefined name becomes a keyword, so the user can pick one from the prompt or
            // type any other text.
            foreach (string n in PredefinedNames)
                pko.Keywords.Add(n);

            PromptResult pr = ed.GetKeywords(pko);
            if (pr.Status != PromptStatus.OK) return;
            // Holds either the matched keyword or the free text that was typed.
            string name = pr.StringResult;

            // 2. 按 XData 过滤选中
            SelectionFilter filter = new SelectionFilter(new[]
            {
                new TypedValue(0, "REGION"),
                new TypedValue(1001, AppName),
                new TypedValue(1000, name)
            });
            // Scans the whole drawing without asking for a window, applying the filter's
            // conditions on entity type, application name and string.
            PromptSelectionResult psr = ed.SelectAll(filter);
            // A failed selection and an empty one both end with the same not-found message.
            if (psr.Status != PromptStatus.OK || psr.Value.Count == 0)
            {
                ed.WriteMessage("\n未找到名称为 [{0}] 的面域。", name);
                return;
            }

            // 3. 算总面积（可选）
            double totalArea = 0;
            // Read-only pass that adds up Area. The as-cast lets an id that does not open as a
            // Region add nothing instead of throwing.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in psr.Value.GetObjectIds())
                {
                    Region r = tr.GetObject(id, OpenMode.ForRead) as Region;
                    if (r != null) totalArea += r.Area;
                }
                tr.Commit();
            }

            string areaStr;
            // Areas are taken as square millimetres. A total of 2,500,000 prints as "2.50 m²",
            // while exactly 1,000,000 is not greater and prints as "1000000 mm²".
            if (totalArea > 1e6)                       // > 1 m²
            {
                areaStr = $"{totalArea / 1e6:F2} m²";
            }
            else                                       // ≤ 1 m²
            {
                // F0 rounds to a whole number, e.g. 450123.6 prints as 450124.
                areaStr = $"{totalArea:F0} mm²";
            }

            ed.WriteMessage("\n共选中 {0} 个面域，名称 = [{1}]，总面积 = {2}",
                psr.Value.Count, name, areaStr);
        }

        // ----------------- 工具 -----------------

        private static void RegisterRegApp()
        {
            // Uses whichever drawing is active when called, so each drawing gets its own
            // registration.
            Database db = Application.DocumentManager.MdiActiveDocument.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                RegAppTable rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
                // The Has check makes repeated calls add nothing, and the table is upgraded to
                // write only when the name is missing.
                if (!rat.Has(AppName))
                {
                    rat.UpgradeOpen();
                    RegAppTableRecord ratr = new RegAppTableRecord { Name = AppName };
                    rat.Add(ratr);
                    // The new record must also be handed to the transaction, or it is not
                    // committed with the table change.
                    tr.AddNewlyCreatedDBObject(ratr, true);
                }
                tr.Commit();
            }
        }
    }
}
