/*
 * Exercises a group of drawing commands by typing them into the host and reading the resulting
 * entities back through Entities<T>. The commands covered are region naming and lookup by name,
 * greying and restoring colours, XData reports, solids extruded from an outline, copying lines in
 * place and joining them, and picking a region through a solid. HostTest's constructor empties
 * model space before each test, so "L" (last entity) and the handles typed here always refer to
 * entities made earlier in the same test. Geometry is in drawing units, and reported areas are in
 * m², so 1,000,000 units² shows as 1.00.
 */
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RegionToolkit.Tests
{
    /// <summary>The commands of CadToWpsPlugin, RegionNamePlugin, WelraVik, YourPluginNamespace and jw_auto_tool_v7.</summary>
    public class PluginFolderCommandTests : HostTest
    {
        /// <summary>
        /// Lines are drawn with the same helper that StandaloneCommandTests uses.
        /// </summary>
        private static void Line(string from, string to) => StandaloneCommandTests.Line(from, to);

        /// <summary>
        /// Turns a 2000 by 1000 rectangle into a region, then answers NAMEREGION's list prompt with
        /// the given lines. In the tests that follow, "1" and "2" pick list entries, and "0" asks
        /// for a typed name.
        /// </summary>
        private static string NamedRegion(params string[] answers)
        {
            Rectangle(0, 0, 2000, 1000);
            // "L" selects the rectangle just drawn, and the empty line ends the selection.
            Run("SafeRegion", "L", "");
            return Run(new[] { "NAMEREGION", "L" }.Concat(answers).ToArray());
        }

        /// <summary>
        /// Reads the layer record with this name from the layer table on the UI thread, for checks
        /// on its colour.
        /// </summary>
        private static LayerTableRecord Layer(string name) => HostFixture.Ui(() =>
        {
            using (var tr = Db.TransactionManager.StartTransaction())
                return (LayerTableRecord)tr.GetObject(((LayerTable)tr.GetObject(Db.LayerTableId, OpenMode.ForRead))[name], OpenMode.ForRead);
        });

        [Fact]
        public void GrayAllEntitiesGreysAndBacksUpColoursThatUngrayAllEntitiesRestoresKeepingOtherXData()
        {
            // NEWCONSTRUCT on a rectangle adds the hatch, and the QTO-CONSTRUCT-VIS layer, whose
            // colours the final assertions check after un-greying.
            Run("NEWCONSTRUCT", Rectangle(0, 2000, 2000, 1000), "", "墙体");
            Rectangle(0, 4000, 1000, 500);
            Run("SafeRegion", "L", "");
            Line("0,0", "10,0");
            var id = Entities<Line>().Last().ObjectId;
            var regionId = Entities<Region>().Last().ObjectId;
            HostFixture.Ui(() =>
            {
                // The line gets colour index 1 and the region a true colour, so the restore is
                // tested for both kinds of colour.
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    ((Entity)tr.GetObject(id, OpenMode.ForWrite)).ColorIndex = 1;
                    ((Entity)tr.GetObject(regionId, OpenMode.ForWrite)).Color = Color.FromRgb(10, 200, 30);
                    tr.Commit();
                }
            });
            // The command runs twice. The backup afterwards still holds 1, not the 256 (ByLayer)
            // of the greyed state, which shows the second run did not overwrite the first backup.
            Run("GRAYALLENTITIES", "GRAYALLENTITIES");
            var line = Entities<Line>().Last();
            Assert.Equal(256, line.ColorIndex);
            Assert.Equal(new object[] { "CAD2WPS_GRAY_BACKUP", (short)1 }, line.XData.AsArray().Select(tv => tv.Value));
            Assert.Equal(8, Layer("0").Color.ColorIndex);
            // Naming the region while it is grey adds REGION_NAME XData. UNGRAYALLENTITIES must
            // leave that XData in place, and the lookup by name at the end relies on it.
            Run("NAMEREGION", Entities<Region>().Last().Handle.ToString(), "1");

            Run("UNGRAYALLENTITIES");
            line = Entities<Line>().Last();
            Assert.Equal(1, line.ColorIndex);
            // The line had no other XData, so removing the backup leaves none at all.
            Assert.Null(line.XData);
            Assert.Equal(7, Layer("0").Color.ColorIndex);
            Assert.Equal(Color.FromRgb(10, 200, 30), Entities<Region>().Last().Color);
            var hatch = Entities<Hatch>().Single();
            // The hatch gets back a real colour index rather than grey or ByLayer, and keeps its
            // RegionLinker application entry.
            Assert.InRange(hatch.ColorIndex, 1, 255);
            Assert.Equal("RegionLinker", hatch.XData.AsArray().Single(tv => tv.TypeCode == 1001).Value);
            Assert.InRange(Layer("QTO-CONSTRUCT-VIS").Color.ColorIndex, 1, 255);
            Assert.Contains("共选中 1 个面域", Run("SELECTREGIONBYNAME", "600*300*50芝麻白荔枝面花岗岩"));
        }

        [Fact]
        public void NameRegionWritesTheChosenNameAndSelectRegionByNameSumsTheArea()
        {
            var output = NamedRegion("2");
            // Option 2 of the list is written as the second XData value, after the application
            // name.
            Assert.Contains("已写入名称：600*300*50芝麻灰荔枝面花岗岩", output);
            Assert.Equal("600*300*50芝麻灰荔枝面花岗岩", Entities<Region>().Single().GetXDataForApplication("REGION_NAME").AsArray()[1].Value);
            // The area is 2000 × 1000 = 2,000,000 units², reported as 2.00 m².
            Assert.Contains("共选中 1 个面域，名称 = [600*300*50芝麻灰荔枝面花岗岩]，总面积 = 2.00 m²",
                Run("SELECTREGIONBYNAME", "600*300*50芝麻灰荔枝面花岗岩"));
        }

        [Fact]
        public void NameRegionAsksAgainOutsideTheListTakesACustomNameAndRefusesOtherObjects()
        {
            // "9" is outside the list's range of 0 to 8, so the prompt repeats. "0" then takes the
            // custom name on the next line.
            Assert.Contains("值必须在 0 和 8 之间。", NamedRegion("9", "0", "我的面域"));
            Assert.Equal("我的面域", Entities<Region>().Single().GetXDataForApplication("REGION_NAME").AsArray()[1].Value);
            Assert.Contains("共选中 1 个面域，名称 = [我的面域]", Run("SELECTREGIONBYNAME", "我的面域"));

            Run("CIRCLE", "0,0", "10");
            // A circle is not a region, so the prompt repeats until ESC ends it.
            Assert.Contains("对象必须是 REGION", Run("NAMEREGION", "L", "ESC"));
            // The name of option 1 was never written in this test, so the lookup finds nothing.
            Assert.Contains("未找到名称为 [600*300*50芝麻白荔枝面花岗岩] 的面域。", Run("SELECTREGIONBYNAME", "600*300*50芝麻白荔枝面花岗岩"));
        }

        [Fact]
        public void XDataHasAndDumpReportTheApplicationsAndValues()
        {
            NamedRegion("1");
            // Option 1's name is stored as an AsciiString with group code 1000 under REGION_NAME,
            // which the dump prints.
            Assert.Contains("[XData] 存在。RegApp = REGION_NAME", Run("TL_XDATA_HAS", "L"));
            var dump = Run("TL_XDATA_DUMP", "L");
            Assert.Contains("[RegApp] REGION_NAME", dump);
            Assert.Contains("(1000) AsciiString = 600*300*50芝麻白荔枝面花岗岩", dump);
            // A fresh line carries no XData, so both commands report the empty case.
            Line("0,0", "1,0");
            Assert.Contains("[XData] 没有任何 XData。", Run("TL_XDATA_HAS", "L"));
            Assert.Contains("无 XData。", Run("TL_XDATA_DUMP", "L"));
        }

        [Fact]
        public void CushionAndFoundationExtrudeTheOutlineToVolumeAreaTimesHeight()
        {
            // The outline is 1000 × 500 = 500,000 units², so the volumes are 500,000 × 100 and
            // 500,000 × 300.
            var outline = Rectangle(0, 0, 1000, 500);
            Assert.Contains("垫层模型已创建。", Run("M-CUSHION", outline, "100"));
            // The second number given to M-FOUNDATION appears as the base elevation, and its
            // solid's lowest Z is 100.
            Assert.Contains("基础模型已创建", Run("M-FOUNDATION", outline, "300", "100"));
            var solids = Entities<Solid3d>();
            Assert.Equal(new[] { 500000.0 * 100, 500000.0 * 300 }, solids.Select(s => s.Volume));
            Assert.Equal(100, solids[1].GeometricExtents.MinPoint.Z, 6);
            // Extruding from a polyline leaves no Region in model space.
            Assert.Empty(Entities<Region>());
        }

        [Fact]
        public void CushionAndFoundationAlsoTakeARegionOutline()
        {
            Rectangle(0, 0, 1000, 500);
            Run("SafeRegion", "L", "");
            // The region's handle is typed at the outline prompt, and the volumes match the
            // polyline case.
            var region = Entities<Region>().Single().Handle.ToString();
            Assert.Contains("垫层模型已创建。", Run("M-CUSHION", region, "100"));
            Assert.Contains("基础模型已创建", Run("M-FOUNDATION", region, "300", "100"));
            Assert.Equal(new[] { 500000.0 * 100, 500000.0 * 300 }, Entities<Solid3d>().Select(s => s.Volume));
        }

        [Fact]
        public void CushionRefusesAnythingButAPolylineOrRegion()
        {
            Line("0,0", "10,0");
            // A line is refused as an outline and ESC ends the retry, so no solid is made.
            Assert.Contains("必须选择闭合轮廓！", Run("M-CUSHION", "L", "ESC"));
            Assert.Empty(Entities<Solid3d>());
        }

        [Fact]
        public void CopySelectedInPlaceCopiesSnapsTheEndsTogetherAndJoinsThem()
        {
            // Three lines with gaps. Snapping the second line's start (1030,20) onto (1000,0)
            // moves it by (−30,−20) to run from (1000,0) to (1000,480). The third line then moves
            // by (0,−40) to end at (0,480). The joined length is 1000 + 480 + 1000 = 2480.
            Line("0,0", "1000,0"); Line("1030,20", "1030,500"); Line("1000,520", "0,520");
            // The circle-based region is also selected by ALL, and is reported as an unsupported
            // type and left alone.
            Run("CIRCLE", "5000,0", "100", "CIRCLE2REG", "L", "", "是");
            // "ALL" and "" select everything. The final "" takes the default, which keeps the
            // three original lines next to the joined copy.
            var output = Run("CopySelectedInPlace", "ALL", "", "");
            Assert.Contains("共处理 3 个对象，执行了 2 次对齐操作。", output);
            Assert.Contains("不支持的实体类型", output);
            Assert.Single(Entities<Region>());
            Assert.Equal(3, Entities<Line>().Count);
            var joined = Entities<Polyline>().Single();
            Assert.Equal(2480, joined.Length, 6);
            Assert.Equal(480, joined.EndPoint.Y, 6);
        }

        [Fact]
        public void CopySelectedInPlaceMovesTheOriginalsOnNAndSaysSoOnEsc()
        {
            // ESC at the selection prompt prints this message and does nothing else.
            Assert.Contains("请选择要复制的对象。", Run("CopySelectedInPlace", "ESC"));
            Line("0,0", "1000,0"); Line("1030,20", "1030,500");
            // "N" moves the originals instead of copying them, so no Line is left, and the joined
            // polyline is 1000 + 480 = 1480 long.
            Run("CopySelectedInPlace", "ALL", "", "N");
            Assert.Empty(Entities<Line>());
            Assert.Equal(1480, Entities<Polyline>().Single().Length, 6);
        }

        [Fact]
        public void CopySelectedInPlaceSnapsToTheEndOfAnEllipticalArc()
        {
            HostFixture.Ui(() =>
            {
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    // A half-axis of 1000 along X with ratio 0.5 gives a half-axis of 500 along Y.
                    // The arc runs from π/2, the point (0,500), to π, the point (−1000,0).
                    var arc = new Ellipse(Point3d.Origin, Vector3d.ZAxis, new Vector3d(1000, 0, 0), 0.5, System.Math.PI / 2, System.Math.PI);
                    ((BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(arc);
                    tr.AddNewlyCreatedDBObject(arc, true);
                    tr.Commit();
                }
            });
            Line("-1030,-20", "-1030,-1000");
            Run("CopySelectedInPlace", "ALL", "", "N");
            // The line's start at (−1030,−20) lands exactly on the arc's end at (−1000,0).
            Assert.Equal(0, Entities<Line>().Single().StartPoint.DistanceTo(new Point3d(-1000, 0, 0)), 6);
        }

        [Fact]
        public void PickRegionByFaceSelectsTheRegionBehindThePickedSolid()
        {
            Run("CIRCLE", "0,0", "100", "CIRCLE2REG", "L", "", "是");
            var region = Entities<Region>().Single().ObjectId;
            // The cushion is extruded from a separate polyline, not from the circle's region.
            Run("M-CUSHION", Rectangle(1000, 0, 1000, 500), "100");
            var cushion = Entities<Solid3d>().Single().ObjectId;
            // Picking the cushion by its handle reports no linked region, and the solid list below
            // shows the cushion was not erased.
            Assert.Contains("所选实体没有关联 Region。", Run("PickRegionByFace", "ALL", "", cushion.Handle.ToString()));
            Assert.Equal(new[] { cushion }, Entities<Solid3d>().Select(s => s.ObjectId));

            Assert.Contains("已通过实体拾取反选 Region", Run("PickRegionByFace", "ALL", "", "L"));
            Assert.Equal(new[] { cushion }, Entities<Solid3d>().Select(s => s.ObjectId));
            // The region is left as the editor's pickfirst selection.
            Assert.Equal(new[] { region }, HostFixture.Ui(() => CoreApp.DocumentManager.MdiActiveDocument.Editor.SelectImplied().Value.GetObjectIds()));
        }

        [Fact]
        public void PickRegionByFaceTakesOnlyASolid()
        {
            // Answering "" instead of "是" at the last prompt.
            Run("CIRCLE", "0,0", "100", "CIRCLE2REG", "L", "", "");
            // A region handle at the solid prompt is refused, and ESC ends the retry.
            Assert.Contains("必须选择实体！", Run("PickRegionByFace", "ALL", "", Entities<Region>().Single().Handle.ToString(), "ESC"));
        }
    }
}
