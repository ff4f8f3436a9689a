/*
 * Runs the takeoff commands on simple rectangles, lines and arcs and checks three results of each:
 * the printed report, the XData written on the new entities and the rows of the quantity palette.
 * The rows show areas in drawing units squared divided by 1,000,000 with two decimals, and lengths
 * divided by 1,000 with three. For example, 500000 becomes 0.50 and 7000 becomes 7.000. Licensed
 * grants a feature before a gated command, and Band builds the band that most band tests start
 * from.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace RegionToolkit.Tests
{
    /// <summary>Takeoff commands (NEWCONSTRUCT … SELECTREGIONBYHATCH) and the quantity-palette rows they leave.</summary>
    public class TakeoffCommandTests : HostTest
    {
        /// <summary>The palette's summary rows as "name|unit|quantity|count", read on the UI thread.</summary>
        private static List<string> SummaryRows() => HostFixture.Ui(() =>
        {
            // Walks the whole control tree depth first, since the grid sits nested inside the
            // palette form.
            IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
            // The summary grid is the one with a SumArea column; First throws if no open form
            // holds it.
            var grid = Application.OpenForms.Cast<Form>().SelectMany(All).OfType<DataGridView>().First(g => g.Columns.Contains("SumArea"));
            // Only cells 1 to 4 are joined, so the first column is left out of each row string.
            return grid.Rows.Cast<DataGridViewRow>().Select(r => string.Join("|", Enumerable.Range(1, 4).Select(i => r.Cells[i].Value))).ToList();
        });

        /// <summary>
        /// Joins each XData pair as code:value, so a name written under REGION_NAME reads
        /// 1001:REGION_NAME 1000:name.
        /// </summary>
        private static string XData(Entity e) => string.Join(" ", e.XData.AsArray().Select(tv => $"{tv.TypeCode}:{tv.Value}"));

        private static string Band(double length, double width, string name)
        {
            // Draws a line from 0,0 along x. L then selects it as the only band path, so the band
            // area is length times width.
            Run("LINE", "0,0", $"{length},0", "");
            return Run("TL_BAND", "L", "", width.ToString(), name);
        }

        [Fact]
        public void NewConstructNamesARegionWithItsHatchAndAddsAnAreaRow()
        {
            var pl = Rectangle(0, 0, 1000, 500);
            // The value Rectangle returns is given as the selection answer for the one polyline.
            Assert.Contains("构件创建完成：成功 1，失败 0", Run("NEWCONSTRUCT", pl, "", "墙面"));
            var region = Entities<Region>().Single();
            Assert.Equal(500000, region.Area, 6);
            Assert.Equal("1001:REGION_NAME 1000:墙面", XData(region));
            var hatch = Entities<Hatch>().Single();
            // The hatch covers the same 500000 as the region and is placed on the
            // QTO-CONSTRUCT-VIS layer.
            Assert.Equal(("QTO-CONSTRUCT-VIS", 500000.0), (hatch.Layer, System.Math.Round(hatch.Area, 6)));
            // 500000 divided by 1,000,000 gives 0.50 m² for one item.
            Assert.Contains("墙面|m²|0.50|1", SummaryRows());
        }

        [Fact]
        public void NewConstructCountsAnOpenPolylineAsFailed()
        {
            Run("PLINE", "0,0", "100,0", "100,100", "");
            Assert.Contains("成功 0，失败 1", Run("NEWCONSTRUCT", "L", "", "墙面"));
            Assert.Empty(Entities<Region>());
        }

        [Fact]
        public void NewConstructCountsASelfCrossingPolylineAsFailedAndKeepsTheOthers()
        {
            // Closing 0,0, 1000,0, 0,1000, 1000,1000 makes the two diagonals cross. That outline
            // fails while the rectangle beside it succeeds.
            Run("PLINE", "0,0", "1000,0", "0,1000", "1000,1000", "C");
            Rectangle(2000, 0, 1000, 500);
            Assert.Contains("成功 1，失败 1", Run("NEWCONSTRUCT", "ALL", "", "墙面"));
            Assert.Equal(500000, Entities<Region>().Single().Area, 6);
        }

        [Fact]
        public void NewHatchNamesThePickedHatchesMovesThemToTheVisLayerAndAddsTheirRows()
        {
            Rectangle(0, 0, 2000, 1000);
            Rectangle(3000, 0, 3000, 2000);
            Run("NEWCONSTRUCT", "ALL", "", "墙面");
            // The hatch handles are passed space-separated as the selection answer.
            var handles = string.Join(" ", Entities<Hatch>().Select(h => h.Handle.ToString()));
            Assert.Contains("已成功提取 2 个填充面积", Run("NEWHATCH", handles, "", "地面"));
            var hatch = Entities<Hatch>().Last();
            // The larger hatch, 3000 by 2000, is the one checked; its colour becomes 255,0,0.
            Assert.Equal(("QTO-CONSTRUCT-VIS", "255,0,0", 6000000.0), (hatch.Layer, hatch.Color.ToString(), System.Math.Round(hatch.Area, 6)));
            Assert.Contains("1001:REGION_NAME 1000:地面", XData(hatch));
            // The two hatches, 2000000 and 6000000, total 8.00 under the new name. Their regions
            // keep the 墙面 row with the same total.
            Assert.Equal(new[] { "地面|m²|8.00|2", "墙面|m²|8.00|2" }, SummaryRows().OrderBy(r => r));
        }

        [Fact]
        public void GatedCommandsRefuseWithoutALicence()
        {
            var pl = Rectangle(0, 0, 100, 100);
            // Both gated commands print the invitation message before any prompt, so no region is
            // made and the rectangle stays.
            Assert.Contains("该功能需要内测邀请号码", Run("EXTRACTAREA"));
            Assert.Contains("该功能需要内测邀请号码", Run("ExtractLine"));
            Assert.Empty(Entities<Region>());
            Assert.Single(Entities<Polyline>());
        }

        [Fact]
        public void ExtractAreaBuildsANamedRegionBehindTheAreaLicence()
        {
            // Grants only the Area feature before EXTRACTAREA runs.
            Licensed("Area");
            Assert.Contains("成功 1", Run("EXTRACTAREA", Rectangle(0, 0, 2000, 1000), "", "楼板"));
            Assert.Equal(2000000, Entities<Region>().Single().Area, 6);
            Assert.Contains("楼板|m²|2.00|1", SummaryRows());
        }

        [Fact]
        public void ExtractLineCopiesEachCurveWithItsLengthAndQueryListsThem()
        {
            Licensed("Length");
            Run("LINE", "0,0", "3000,0", "");
            Run("ARC", "0,0", "1000,0", "0,1000");
            var output = Run("ExtractLine", "ALL", "", "管线");
            Assert.Contains("共提取 2 条曲线长度", output);
            // Each copy on EXTRACTED_LINE holds, under EXTRACTED_LENGTH, the name at index 1 and
            // the length at index 2.
            var copies = Entities<Curve>().Where(c => c.Layer == "EXTRACTED_LINE").Select(c => c.GetXDataForApplication("EXTRACTED_LENGTH").AsArray()).ToList();
            Assert.Equal(new object[] { "管线", "管线" }, copies.Select(x => x[1].Value));
            Assert.Equal(3000, (double)copies[0][2].Value, 6);
            // The arc is a quarter circle of radius 1000, so its length is 500π.
            Assert.Equal(500 * System.Math.PI, (double)copies[1][2].Value, 6);
            // 3000 + 500π ≈ 4570.796, shown as 4.571 m for two curves.
            Assert.Contains("管线|m|4.571|2", SummaryRows());
            Assert.Contains("共找到 2 条已提取的线段", Run("ExtractLineQuery"));
        }

        [Fact]
        public void TldCountPlacesMarksRemovesAClickedOneAndAddsACountRow()
        {
            // Three marks are placed, and the click at 5,5 removes one of them. ESC ends placing,
            // then the name and unit are given, leaving two marks.
            var output = Run("TLDCOUNT", "0,0", "1000,0", "2000,0", "5,5", "ESC", "柱子", "个");
            Assert.Contains("已删除标记", output);
            Assert.Contains("统计完成: 柱子 - 2 个", output);
            var marks = Entities<BlockReference>();
            Assert.Equal(2, marks.Count);
            // Each remaining mark carries COUNT_INFO, the name and the unit as its XData values.
            Assert.All(marks, m => Assert.Equal("COUNT_INFO 柱子 个", string.Join(" ", m.GetXDataForApplication("COUNT_INFO").AsArray().Select(tv => tv.Value))));
            Assert.Contains("柱子|个|2|2", SummaryRows());
        }

        [Fact]
        public void TldInsMarkPlacesTheMarkAtThePointPickedInTheCurrentUcs()
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            // Shifting the UCS by 1000,2000 makes the picked point 50,60 lie at 1050,2060 in world
            // coordinates.
            HostFixture.Ui(() => ed.CurrentUserCoordinateSystem = Matrix3d.Displacement(new Vector3d(1000, 2000, 0)));
            // The finally restores the world UCS, so later tests do not pick points in the shifted
            // system.
            try { Run("TLDMAKEBLOCK", "TLDINSMARK", "50,60"); }
            finally { HostFixture.Ui(() => ed.CurrentUserCoordinateSystem = Matrix3d.Identity); }
            var mark = Entities<BlockReference>().Single();
            Assert.Equal(new[] { 1050.0, 2060.0 }, new[] { mark.Position.X, mark.Position.Y });
        }

        [Fact]
        public void TldCountWithoutMarksAsksNothing()
        {
            // ESC at the first mark ends placing with no marks, and the command stops without
            // asking for a name.
            Assert.Contains("未放置任何标记，操作取消", Run("TLDCOUNT", "ESC"));
            Assert.Empty(Entities<BlockReference>());
        }

        [Fact]
        public void LabelRegionNameLabelsEachNamedRegionWithItsArea()
        {
            Run("NEWCONSTRUCT", Rectangle(0, 0, 2000, 1000), "", "楼板");
            // An unnamed region from SafeRegion is drawn beside the named one and must get no
            // label.
            Run("SafeRegion", Rectangle(5000, 0, 100, 100), "");
            Assert.Contains("已生成 1 条面域标注", Run("LABELREGIONNAME"));
            var text = Entities<DBText>().Single();
            // The label sits at the centre 1000,500 of the 2000 by 1000 region, with the name on
            // one line and the area 2.00 m² below it.
            Assert.Equal(("楼板\n2.00 m²", 1000.0, 500.0), (text.TextString, text.Position.X, text.Position.Y));
        }

        [Fact]
        public void TlHcdWritesTheDrawnPolylinesLengthAndAddsALengthRow()
        {
            // Two segments of 3000 and 4000 give 7000. The empty answer ends the polyline before
            // the name is asked.
            var output = Run("TL_HCD", "0,0", "3000,0", "3000,4000", "", "踢脚");
            Assert.Contains("[TL_HCD] 名称：踢脚，长度：7000.000", output);
            // Code 1040 holds the length as a real, printed here as 7000.
            Assert.Equal("1001:LENGTH_DRAW 1000:踢脚 1040:7000", XData(Entities<Polyline>().Single()));
            Assert.Contains("踢脚|m|7.000|1", SummaryRows());
        }

        [Fact]
        public void TlHmjWritesTheClosedPolylinesAreaAndAddsAnAreaRow()
        {
            // C closes the 2000 by 1000 outline, so the area written is 2000000.
            var output = Run("TL_HMJ", "0,0", "2000,0", "2000,1000", "0,1000", "C", "楼板");
            Assert.Contains("[TL_HMJ] 名称：楼板，面积：2000000.000", output);
            Assert.Equal("1001:TL_HMJ 1000:楼板 1040:2000000", XData(Entities<Polyline>().Single()));
            Assert.Contains("楼板|m²|2.00|1", SummaryRows());
        }

        [Fact]
        public void TlHmjTakesTheDefaultNameAndACancelledPlineLeavesLaterPlinesAlone()
        {
            // An empty name answer takes the default name.
            Assert.Contains("未命名面积", Run("TL_HMJ", "0,0", "100,0", "100,100", "C", ""));
            Assert.Contains("[TL_HMJ] 绘制已取消或失败", Run("TL_HMJ", "0,0", "ESC"));
            // After the cancelled run, a plain PLINE must get no XData, so nothing from TL_HMJ
            // tags the next polyline.
            Run("PLINE", "0,0", "50,0", "");
            Assert.Null(Entities<Polyline>().Last().XData);
            // 100 by 100 is 10000, shown as 0.01 m².
            Assert.Contains("未命名面积|m²|0.01|1", SummaryRows());
        }

        [Fact]
        public void TlBandOnALineGivesABandRowOfLengthTimesWidth()
        {
            Assert.Contains("带状面积 = 600000.000，名称：基础带", Band(3000, 200, "基础带"));
            var region = Entities<Region>().Single();
            // The band XData starts with app TLM, the BAND marker, the name and the width 200;
            // StartsWith allows further values to follow.
            Assert.StartsWith("1001:TLM 1000:BAND 1000:基础带 1040:200", XData(region));
            Assert.Equal(600000, Entities<Hatch>().Single().Area, 6);
            Assert.Contains("基础带|m²|0.60|1", SummaryRows());
        }

        [Fact]
        public void TlBandFollowsArcsOfAPolyline()
        {
            Run("ARC", "0,0", "1000,0", "0,1000");
            Run("LINE", "0,1000", "-1000,1000", "");
            // JOIN makes the arc and the line one polyline. The band then follows the arc of
            // length 500π and the line of 1000, for an area of 200·(500π + 1000).
            Run("JOIN", "ALL", "");
            Run("TL_BAND", "ALL", "", "200", "弧线带");
            Assert.Equal(200 * (500 * System.Math.PI + 1000), Entities<Region>().Single().Area, 6);
        }

        [Fact]
        public void TlBandTestAndDebugBandReportTheBandData()
        {
            Band(3000, 200, "基础带");
            var region = Entities<Region>().Single().Handle.ToString();
            // The region handle answers the object prompt of both report commands.
            var test = Run("TL_BAND_TEST", region);
            Assert.Contains("名称：基础带", test);
            Assert.Contains("宽度：200.00", test);
            Assert.Contains("面积：600000.000", test);
            var debug = Run("TL_DEBUG_BAND", region);
            Assert.Contains("是否为带状面积: True", debug);
            // The debug listing reports the band name as the second string value.
            Assert.Contains("TypeCode: 1000, Value: 基础带    -> 第2个字符串", debug);
        }

        [Fact]
        public void BandCommandsTellAnOrdinaryRegionFromABand()
        {
            Run("NEWCONSTRUCT", Rectangle(0, 0, 100, 100), "", "墙面");
            var region = Entities<Region>().Single().Handle.ToString();
            // A NEWCONSTRUCT region has REGION_NAME XData but none under TLM, so both commands
            // refuse it.
            Assert.Contains("该面域不是带状面积", Run("TL_BAND_TEST", region));
            Assert.Contains("没有找到TLM应用的XData", Run("TL_DEBUG_BAND", region));
        }

        [Fact]
        public void TlUpdateBandNameRenamesTheBandThePaletteChose()
        {
            Band(3000, 200, "基础带");
            // The command reads its target and the new name from the static BandNameUpdateHelper
            // fields, and a null id is refused.
            BandNameUpdateHelper.RegionId = ObjectId.Null;
            Assert.Contains("参数无效", Run("TL_UPDATE_BAND_NAME"));
            BandNameUpdateHelper.RegionId = Entities<Region>().Single().ObjectId;
            BandNameUpdateHelper.NewName = "地梁";
            Assert.Contains("带状面积名称已更新为: 地梁", Run("TL_UPDATE_BAND_NAME", "REGIONPANEL"));
            // The width 200 stays after the rename, and the palette row moves to the new name with
            // the same 0.60.
            Assert.StartsWith("1001:TLM 1000:BAND 1000:地梁 1040:200", XData(Entities<Region>().Single()));
            Assert.Contains("地梁|m²|0.60|1", SummaryRows());
        }

        [Fact]
        public void SelectRegionByHatchSelectsTheRegionsOfConstructAndBandHatches()
        {
            Run("NEWCONSTRUCT", Rectangle(0, 0, 1000, 500), "", "墙面");
            var construct = Entities<Hatch>().Single().Handle.ToString();
            Band(3000, 200, "基础带");
            var band = Entities<Hatch>().Last().Handle.ToString();
            // Each hatch handle is picked in turn, and the empty answer ends picking.
            var output = Run("SELECTREGIONBYHATCH", construct, band, "");
            Assert.Contains("已选中 1 个面域，当前面域 0.50 m²", output);
            // Running totals are 0.50 after the construct hatch, then 0.60 for the band and 1.10
            // in all.
            Assert.Contains("已选中 2 个面域，当前面域 0.60 m²，总面积 1.10 m²", output);
            Assert.Contains("命令结束", output);
            var selected = HostFixture.Ui(() => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.SelectImplied().Value.GetObjectIds());
            // The regions behind both hatches are left as the implied selection, in the same order
            // as Entities lists them.
            Assert.Equal(Entities<Region>().Select(r => r.ObjectId), selected);
        }
    }
}
