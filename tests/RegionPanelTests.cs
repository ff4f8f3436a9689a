/*
 * Drives the quantity palette the way a user would. Drawing makes one entity of each kind the
 * palette lists, and REGIONPANEL opens it. Helpers find the two grids by column count, select rows
 * by name, raise a double click, press buttons or context-menu items, and read visible rows back
 * as text. Do runs each action inside Answering, so every modal dialog it raises is recorded and
 * answered, then lets the palette's delayed refresh happen. Results are checked through the grids,
 * the XData printed by LIST, the editor's pickfirst selection with highlight marks, and exported
 * CSV files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace RegionToolkit.Tests
{
    /// <summary>The quantity palette, used through its grids, buttons and menus, and the commands that drive it.</summary>
    public class RegionPanelTests : HostTest
    {
        /// <summary>
        /// Units and detail mode are set again for each test, so the expected rows such as
        /// DetailInM do not depend on what an earlier test switched.
        /// </summary>
        public RegionPanelTests() => Run("SETUNITM", "SETDETAILALL");

        /// <summary>
        /// The palette is the one open form containing a control whose type is named RegionPanel.
        /// Single throws if none or more than one is open.
        /// </summary>
        internal static Form Palette => Application.OpenForms.Cast<Form>().Single(f => All(f).Any(c => c.GetType().Name == "RegionPanel"));
        /// <summary>
        /// Walks every descendant control depth first, each parent before its children.
        /// </summary>
        private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        /// <summary>The summary grid (five columns) or the detail grid (four).</summary>
        private static DataGridView Grid(bool summary) => All(Palette).OfType<DataGridView>().Single(g => g.ColumnCount == (summary ? 5 : 4));

        /// <summary>The visible rows of a grid as "name|unit|quantity" lines.</summary>
        private static string Rows(bool summary) => HostFixture.Ui(() => string.Join("\n", Grid(summary).Rows.Cast<DataGridViewRow>()
            .Where(r => r.Visible).Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Skip(1).Take(3).Select(c => c.Value)))));

        /// <summary>Selects the rows named so, as a click (and ctrl-clicks) would.</summary>
        private static void Select(bool summary, params string[] names) => HostFixture.Ui(() =>
        {
            // Clearing first ensures rows selected by an earlier call are not added to.
            var g = Grid(summary);
            g.ClearSelection();
            // Cell 1 holds the row name, the same column from which Rows starts its output after
            // skipping column 0.
            foreach (DataGridViewRow r in g.Rows)
                if (names.Contains(r.Cells[1].Value?.ToString())) r.Selected = true;
        });

        /// <summary>A double-click on a grid: the DoubleClick event the palette handles.</summary>
        private static Action DoubleClick(bool summary) => () =>
            typeof(Control).GetMethod("OnDoubleClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(Grid(summary), new object[] { EventArgs.Empty });

        /// <summary>A palette button or an item of a grid's right-click menu (opened first, as a right click does).</summary>
        private static Action Click(string text, bool summary = false) => () =>
        {
            // A palette button with this text takes precedence over a menu item with the same
            // text.
            var button = All(Palette).OfType<Button>().FirstOrDefault(b => b.Text == text);
            if (button != null) { button.PerformClick(); return; }
            var menu = Grid(summary).ContextMenuStrip;
            // Showing the menu first ensures any item text set when it opens, such as the batch
            // captions with a row count, is in place before the item is looked up.
            menu.Show(Grid(summary), new System.Drawing.Point(5, 5));
            var item = menu.Items.Cast<ToolStripItem>().Single(i => i.Text == text);
            // The menu is closed before the click, so the item's handler runs with no menu open.
            menu.Close();
            item.PerformClick();
        };

        /// <summary>
        /// The host is given these lines on the UI thread inside Do, so dialogs opened by the
        /// command get answered.
        /// </summary>
        private static Action Typed(params string[] lines) => () => AutoCADHost.Host.Run(lines);

        /// <summary>
        /// Does the user's action on the UI thread, runs what it sent and lets the palette's delayed refresh pass. Dialogs are
        /// answered as a user would: a name box or the save dialog's file name gets typed (then 确定 / Save), the rest Yes/OK.
        /// </summary>
        private static string Do(Action action, string typed = null)
        {
            // The answerer fills a TextBox, or the save dialog's file-name ComboBox (recognised by
            // text ending in .csv), presses a Save button if the form has one, and returns OK.
            // Forms with neither, such as confirmation boxes, get Yes.
            var output = Answering(form =>
            {
                var box = All(form).FirstOrDefault(c => c is TextBox || c is ComboBox && c.Text.EndsWith(".csv"));
                if (box == null) return DialogResult.Yes;
                box.Text = typed;
                All(form).OfType<Button>().FirstOrDefault(b => b.Text == "Save")?.PerformClick();
                return DialogResult.OK;
            }, () => { action(); return AutoCADHost.Host.Run(); });
            // The test thread sleeps so the palette's delayed refresh falls due. The following Run
            // lets the host process it and adds whatever it prints.
            System.Threading.Thread.Sleep(400);
            return output + Run();
        }

        /// <summary>
        /// Handle.ToString gives hexadecimal, so the typed handles are parsed in base 16.
        /// </summary>
        private static ObjectId Id(string handle) => Db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);

        /// <summary>Writes the XData a takeoff command of another part leaves (name, then the stored quantity).</summary>
        private static void XData(string handle, string app, string name, double value = 0) => HostFixture.Ui(() =>
        {
            // The entity's XData is replaced outright: application, then name, then the stored
            // quantity only when value is above 0.
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var values = new List<TypedValue> { new TypedValue(1001, app), new TypedValue(1000, name) };
                // The stored quantity, not the geometry, is what the palette shows. The 1000 by
                // 1000 楼面 rectangle (1,000,000 units²) is given 1,500,000 and lists as 1.50 m².
                if (value > 0) values.Add(new TypedValue(1040, value));
                tr.GetObject(Id(handle), OpenMode.ForWrite).XData = new ResultBuffer(values.ToArray());
                tr.Commit();
            }
        });

        private static string LastRegion(double x, double y, double w, double h)
        {
            // The polyline's handle is the selection, and the empty line ends it.
            Run("SafeRegion", Rectangle(x, y, w, h), "");
            return Entities<Region>().Last().Handle.ToString();
        }

        /// <summary>Names (first XData string) of the entities the editor has selected (pickfirst), and whether each is highlighted.</summary>
        private static string Selected() => HostFixture.Ui(() =>
        {
            // With no pickfirst selection, an empty string is returned.
            var psr = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.SelectImplied();
            if (psr.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return "";
            // Highlighting is read from Entity's non-public Highlighted field through reflection.
            var highlighted = typeof(Entity).GetField("Highlighted", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // Each entity is labelled with its first 1000 string other than BAND, because band
            // entities store BAND before their name. Entities without one are labelled by type
            // name. A trailing * marks highlighting, and sorting makes the result independent of
            // selection order.
            using (var tr = Db.TransactionManager.StartTransaction())
                return string.Join(",", psr.Value.GetObjectIds().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).Select(e =>
                    (e.XData?.AsArray().FirstOrDefault(v => v.TypeCode == 1000 && (string)v.Value != "BAND").Value ?? e.GetType().Name)
                    + ((bool)highlighted.GetValue(e) ? "*" : "")).OrderBy(s => s));
        });

        /// <summary>One entity of each kind of row the palette reads, then REGIONPANEL.</summary>
        private static void Drawing()
        {
            // Licensed lets the takeoff commands run. Unlicensed before REGIONPANEL means query
            // tests see the refusal unless they license again.
            Licensed();
            // This region is 1000 × 500, which lists as 0.50 m² under list option 1's name.
            Run("SafeRegion", Rectangle(0, 0, 1000, 500), "", "NAMEREGION", "L", "1");
            XData(LastRegion(0, 1000, 1000, 1000), "REGION_APP", "地面");
            XData(LastRegion(0, 2000, 1000, 1000), "TL_HMJ", "地面");
            XData(LastRegion(0, 3000, 1000, 2000), "AREA_DRAW", "顶棚");
            XData(Rectangle(2000, 0, 1000, 1000), "TL_HMJ", "楼面", 1500000);
            XData(Rectangle(2000, 2000, 2000, 1000), "AREA_DRAW", "墙面");
            // The 5000-long line with a band width of 200 gives 5000 × 200 = 1,000,000 units²,
            // which lists as 1.00 m².
            Run("LINE", "0,6000", "5000,6000", "", "TL_BAND", "L", "", "200", "梁带");
            Run("TL_HCD", "0,7000", "3000,7000", "", "外墙");
            Run("LINE", "0,8000", "2000,8000", "", "ExtractLine", "L", "", "踢脚");
            // Two points, then ESC, make two counted entities, and the row shows 2 个.
            Run("TLDCOUNT", "100,9000", "200,9000", "ESC", "灯", "个");
            Unlicensed();
            System.Threading.Thread.Sleep(600);   // the palette refreshes once more 500 ms after TL_BAND
            Run("REGIONPANEL");
        }

        /// <summary>
        /// The detail rows in the order Drawing creates their entities, in metres.
        /// </summary>
        private const string DetailInM = "600*300*50芝麻白荔枝面花岗岩|m²|0.50\n地面|m²|1.00\n地面|m²|1.00\n顶棚|m²|2.00\n楼面|m²|1.50\n墙面|m²|2.00\n梁带|m²|1.00\n外墙|m|3.000\n踢脚|m|2.000\n灯|个|2";

        [Fact]
        public void RegionPanelBuildsSummaryAndDetailFromEveryKindOfTakeoffEntity()
        {
            Drawing();
            Assert.Equal(DetailInM, Rows(false));
            // Both 地面 details merge into one summary row of 1.00 + 1.00 = 2.00.
            Assert.Equal("600*300*50芝麻白荔枝面花岗岩|m²|0.50\n地面|m²|2.00\n墙面|m²|2.00\n外墙|m|3.000\n梁带|m²|1.00\n楼面|m²|1.50\n踢脚|m|2.000\n顶棚|m²|2.00\n灯|个|2", Rows(true));
        }

        [Fact]
        public void UnitCommandsSwitchThePaletteBetweenMetresAndMillimetres()
        {
            Drawing();
            Assert.Contains("单位已设置为毫米(mm)", Run("SETUNITMM"));
            // In millimetres, 0.50 m² lists as 500000.
            Assert.StartsWith("600*300*50芝麻白荔枝面花岗岩|mm²|500000\n地面|mm²|1000000", Rows(false));
            Assert.Contains("外墙|mm|3000", Rows(true));
            Assert.Equal("工程量明细(mm²/mm)", HostFixture.Ui(() => Grid(false).Columns[3].HeaderText));
            Assert.Contains("单位已设置为米(m)", Run("SETUNITM"));
            Assert.Equal(DetailInM, Rows(false));
            Assert.Contains("单位设置已重置为自动模式。", Run("SETUNITAUTO"));  // the drawing's INSUNITS is 4: millimetres
            Assert.Contains("外墙|mm|3000", Rows(false));
        }

        [Fact]
        public void PaletteRefreshesAfterTheTakeoffCommands()
        {
            // The palette opens empty. Each takeoff command below refreshes it without REGIONPANEL
            // being typed again.
            Run("REGIONPANEL");
            Assert.Equal("", Rows(false));
            // List option 0 followed by a typed name gives a custom name.
            Run("SafeRegion", Rectangle(0, 0, 1000, 500), "", "NAMEREGION", "L", "0", "花岗岩");
            Assert.Equal("花岗岩|m²|0.50", Rows(false));
            Run("TL_HCD", "0,7000", "3000,7000", "", "外墙");
            Run("LINE", "0,6000", "5000,6000", "", "TL_BAND", "L", "", "200", "梁带");
            Assert.Equal("花岗岩|m²|0.50\n外墙|m|3.000\n梁带|m²|1.00", Rows(false));
        }

        [Fact]
        public void QueryWithoutTheLicenceGivesTheRefusalAndSelectsNothing()
        {
            Drawing();
            // Six routes to a query: double clicks on both grids, both query buttons, and the
            // single and batch menu items. Both grids are selected again before each route so
            // every route starts from the same rows.
            foreach (var act in new[] { DoubleClick(false), DoubleClick(true), Click("反查汇总行"), Click("反查明细行"), Click("反查", true), Click("反查 (批量 2 行)") })
            {
                Select(true, "地面");
                Select(false, "外墙", "踢脚");
                Assert.Contains("[对话框] 功能受限：您的授权不包含反查功能", Do(act));
            }
            // None of the refused queries left a pickfirst selection.
            Assert.Equal("", Selected());
        }

        [Fact]
        public void QueryBehindTheLicenceSelectsAndHighlightsTheRowsEntities()
        {
            Drawing();
            Licensed("Query");
            Run("REGIONPANEL");
            Select(false, "外墙");
            Do(DoubleClick(false));
            Assert.Equal("外墙*", Selected());
            Select(true, "地面");
            Do(DoubleClick(true));
            // Both 地面 entities are selected and highlighted.
            Assert.Equal("地面*,地面*", Selected());
            Select(true, "灯");
            Do(Click("反查汇总行"));
            // The 灯 summary row stands for the two counted entities, so both are selected.
            Assert.Equal("灯*,灯*", Selected());
            Select(false, "梁带");
            Do(Click("反查明细行"));
            // The band row selects the band entity and also a plain Line that has no XData name.
            Assert.Equal("Line*,梁带*", Selected());
            Select(true, "楼面");
            Do(Click("反查", true));
            Assert.Equal("楼面*", Selected());
            Select(false, "踢脚", "顶棚");
            Assert.Contains("[对话框] 反查成功：已反查选中 2 个图元", Do(Click("反查 (批量 2 行)")));
            Assert.Equal("踢脚,顶棚", Selected());  // the batch query selects without Highlight()
        }

        [Fact]
        public void RenamingOneDetailRowRenamesItsEntity()
        {
            Drawing();
            Select(false, "外墙");
            // The rename dialog's box gets 内墙. LIST then shows the TL_HCD entity's XData, with its
            // stored length of 3000 kept.
            Assert.Contains("[对话框] 编辑名称：", Do(Click("编辑名称"), "内墙"));
            Assert.Contains("(1001 LENGTH_DRAW) (1000 内墙) (1040 3000)", Run("LIST", "ALL", ""));
            Assert.Contains("内墙|m|3.000", Rows(false));
        }

        [Fact]
        public void RenamingSeveralDetailRowsRenamesEachEntity()
        {
            Drawing();
            Select(false, "外墙", "踢脚");
            // Both renamed rows merge in the summary: 3.000 + 2.000 = 5.000 m.
            Assert.Contains("[对话框] 成功：批量更新完成！成功更新 2 行名称为: 墙线", Do(Click("编辑名称 (批量 2 行)"), "墙线"));
            Assert.Contains("墙线|m|5.000", Rows(true));
        }

        [Fact]
        public void RenamingASummaryRowRenamesEveryEntityOfThatName()
        {
            Drawing();
            Select(true, "地面");
            // The summary rename affects both 地面 entities even though their XData applications
            // differ.
            Assert.Contains("[对话框] 批量编辑名称 (将影响 2 个图元)：", Do(Click("批量编辑名称", true), "石材"));
            var list = Run("LIST", "ALL", "");
            Assert.Contains("(1001 REGION_APP) (1000 石材)", list);
            Assert.Contains("(1001 TL_HMJ) (1000 石材)", list);
            Assert.Contains("石材|m²|2.00", Rows(true));
        }

        [Fact]
        public void RenamingABandRowRunsTlUpdateBandName()
        {
            Drawing();
            Select(false, "梁带");
            // A band rename goes through the TL_UPDATE_BAND_NAME command, which is echoed in the
            // output.
            Assert.Contains("命令: TL_UPDATE_BAND_NAME", Do(Click("编辑名称"), "圈梁"));
            Assert.Contains("(1001 TLM) (1000 BAND) (1000 圈梁)", Run("LIST", "ALL", ""));
            Assert.Contains("圈梁|m²|1.00", Rows(false));
        }

        [Fact]
        public void DeletingASummaryRowErasesEveryEntityOfThatName()
        {
            Drawing();
            Select(true, "地面");
            // Every entity named 地面 is erased, and the detail grid loses both of its rows.
            Assert.Contains("[对话框] 完成：删除名称为 '地面' 的操作已完成。", Do(Click("删除所有对应图元", true)));
            Assert.DoesNotContain("地面", Run("LIST", "ALL", ""));
            Assert.Equal(DetailInM.Replace("地面|m²|1.00\n", ""), Rows(false));
        }

        [Fact]
        public void DeletingDetailRowsErasesTheirEntities()
        {
            Drawing();
            Select(false, "外墙", "灯");
            // Two rows stand for three entities: one 外墙 and two counted 灯.
            Assert.Contains("确定要删除选中的 2 行数据吗？\n这将删除 3 个图元！", Do(Click("删除 (批量 2 行)")));
            var list = Run("LIST", "ALL", "");
            Assert.DoesNotContain("外墙", list);
            // No COUNT_INFO XData remains, so both counted entities are gone.
            Assert.DoesNotContain("COUNT_INFO", list);
            Assert.Equal(DetailInM.Replace("外墙|m|3.000\n", "").Replace("\n灯|个|2", ""), Rows(false));
        }

        [Fact]
        public void RenamingAndDeletingHatchRowsActOnTheHatches()
        {
            // Two NEWCONSTRUCT hatches named 墙体, from rectangles of 2000 × 1000 and 3000 × 2000
            // (2.00 and 6.00 m²).
            Run("NEWCONSTRUCT", Rectangle(0, 0, 2000, 1000), "", "墙体", "NEWCONSTRUCT", Rectangle(3000, 0, 3000, 2000), "", "墙体");
            // NEWHATCH receives both hatch handles on one line, separated by a space.
            Run("NEWHATCH", string.Join(" ", Entities<Hatch>().Select(h => h.Handle.ToString())), "", "地砖", "REGIONPANEL");
            Select(false, "地砖");
            Do(Click("编辑名称 (批量 2 行)"), "石材");
            Assert.Equal(new[] { "石材", "石材" }, Entities<Hatch>().Select(h => h.GetXDataForApplication("REGION_NAME").AsArray()[1].Value));
            Select(true, "石材");
            Do(Click("删除所有对应图元", true));
            Assert.Empty(Entities<Hatch>());
            // After the 地砖 hatches are renamed and deleted, only the two 墙体 rows remain.
            Assert.Equal("墙体|m²|2.00\n墙体|m²|6.00", Rows(false));
        }

        [Fact]
        public void DetailGridShowsTheSelectedSummaryRowOrAll()
        {
            Drawing();
            Assert.Contains("明细表设置为显示选中汇总行明细", Run("SETDETAILSELECTED"));
            Select(true, "地面");
            // In this mode the detail grid shows only the rows of the selected summary row.
            Assert.Equal("地面|m²|1.00\n地面|m²|1.00", Rows(false));
            Assert.Contains("明细表设置为显示全部", Run("SETDETAILALL"));
            Assert.Equal(DetailInM, Rows(false));
        }

        [Fact]
        public void ExportsWriteTheirCsvFiles()
        {
            Drawing();
            // A fresh folder under the temp path keeps the exports of separate runs apart.
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string Csv(string name) => File.ReadAllText(Path.Combine(dir, name));
            // The path is typed into the save dialog's file-name box by Do's answerer.
            Assert.Contains("[对话框] 成功：汇总数据导出完成！", Do(Typed("EXPORTSUMMARY"), Path.Combine(dir, "s.csv")));
            Assert.Contains("序号,名称,单位,工程量汇总,图元数量\n1,600*300*50芝麻白荔枝面花岗岩,m²,0.50,1\n2,地面,m²,2.00,2", Csv("s.csv").Replace("\r", ""));
            Assert.Contains("[对话框] 成功：明细数据导出完成！", Do(Typed("EXPORTDETAIL"), Path.Combine(dir, "d.csv")));
            Assert.Contains("10,灯,个,2", Csv("d.csv"));
            Do(Click("导出明细表"), Path.Combine(dir, "b.csv"));
            // The palette's button writes the same file as EXPORTDETAIL.
            Assert.Equal(Csv("d.csv"), Csv("b.csv"));
            Assert.Contains("[对话框] 成功：完整报表导出完成！", Do(Typed("EXPORTALL"), Path.Combine(dir, "a.csv")));
            // The full report is the summary and the detail files under their headings. The BOM
            // and "\r" are stripped before comparing.
            Assert.Equal("=== 工程量汇总表 ===\n" + Csv("s.csv") + "\n=== 工程量明细表 ===\n" + Csv("d.csv"), Csv("a.csv").Replace("\uFEFF", "").Replace("\r", ""));
        }

        [Fact]
        public void EmptyPaletteRefusesExportAndQueryWithItsOwnMessages()
        {
            // With the palette open on an empty drawing, each export and query path shows its own
            // prompt instead of acting.
            Run("REGIONPANEL");
            Assert.Contains("[对话框] 提示：无可导出的汇总数据。", Do(Typed("EXPORTSUMMARY")));
            Assert.Contains("[对话框] 提示：无可导出的明细数据。", Do(Click("导出明细表")));
            Assert.Contains("[对话框] 提示：无可导出的数据。", Do(Typed("EXPORTALL")));
            Assert.Contains("[对话框] 提示：请先选择要反查的汇总行", Do(Click("反查汇总行")));
            Assert.Contains("[对话框] 提示：请先选择要反查的行（明细表或汇总表）", Do(Click("反查明细行")));
        }

        [Fact]
        public void SelectingARegionMarksItsRow()
        {
            Drawing();
            // Returns the indices of the detail rows currently selected.
            string Marked() => HostFixture.Ui(() => string.Join(",", Grid(false).SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index)));
            // Regions come back in creation order. The first four detail rows are those same
            // regions, so regions[3] corresponds to row 3.
            var regions = Entities<Region>().Select(r => r.Handle.ToString()).ToList();
            Run("SELECTREGION", regions[3], "");
            Assert.Equal("3", Marked());
            Run("LIST", regions[1], "");                          // any selection made in the drawing (SelectionAdded)
            Assert.Equal("1", Marked());
            HostFixture.Ui(() => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor
                .SetImpliedSelection(new[] { Id(regions[2]) })); // a pickfirst selection (ImpliedSelectionChanged)
            Assert.Equal("2", Marked());
        }
    }
}
