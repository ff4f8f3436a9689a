/*
 * Drives each stand-alone command through Run, giving it the command name and then its answers in
 * the order the prompts ask for them. Each test checks both the text the command prints and the
 * entities left in the drawing. Geometry is chosen so that the expected areas and lengths come out
 * as exact numbers, compared to six decimals. An empty string answers a prompt with Enter, and
 * "ESC" cancels it, as the tests expecting cancellation messages show.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace RegionToolkit.Tests
{
    /// <summary>The stand-alone commands of RegionToolkit (SafeRegion, CIRCLE2REG, LINES2POLY, NCurveSplitByCross, TL_DRAWLINE, marks).</summary>
    public class StandaloneCommandTests : HostTest
    {
        /// <summary>
        /// Draws one segment; the trailing empty answer ends LINE after that segment, so the next
        /// command starts at a fresh prompt.
        /// </summary>
        internal static void Line(string from, string to) => Run("LINE", from, to, "");

        [Fact]
        public void SafeRegionTurnsAClosedPolylineIntoARegionOfItsArea()
        {
            // A 1000 by 500 rectangle, so the region must have an area of 500000.
            Rectangle(0, 0, 1000, 500);
            var output = Run("SafeRegion", "ALL", "");
            Assert.Contains("已成功创建 1 个面域", output);
            Assert.Equal(500000, Entities<Region>().Single().Area, 6);
        }

        [Fact]
        public void SafeRegionSkipsWhatIsNotAClosedPolylineAndSaysSoOnEsc()
        {
            Line("0,0", "10,0");
            Run("PLINE", "0,0", "10,10", "20,0", "");
            // The first run sees only the line and the open polyline, so nothing is left to
            // convert. The second run is cancelled at its selection prompt, which prints the
            // please-select message.
            var output = Run("SafeRegion", "ALL", "", "SafeRegion", "ESC");
            Assert.Contains("非多段线对象已跳过。", output);
            Assert.Contains("未闭合，已跳过。", output);
            Assert.Contains("没有找到有效的闭合多段线，操作终止。", output);
            Assert.Contains("请选择一个或多个闭合多段线！", output);
            Assert.Empty(Entities<Region>());
        }

        [Fact]
        public void Circle2RegGivesARegionOfAreaPiRSquaredAndErasesTheCircleOnYes()
        {
            Run("CIRCLE", "0,0", "100");
            // Answering 是 at the erase prompt removes the circle; a circle of radius 100 has area
            // π·10000.
            Assert.Contains("转换完成：成功 1，失败 0", Run("CIRCLE2REG", "ALL", "", "是"));
            Assert.Equal(Math.PI * 10000, Entities<Region>().Single().Area, 6);
            Assert.Empty(Entities<Circle>());
        }

        [Fact]
        public void Circle2RegTakesOnlyCirclesAndKeepsThemUnlessAnsweredYes()
        {
            Line("0,0", "10,0");
            Run("CIRCLE", "0,0", "100");
            // The cancelled first run must leave the drawing unchanged. The second run selects the
            // line and the circle, filters out the line, and the empty answer keeps the circle.
            Run("CIRCLE2REG", "ESC");
            Assert.Contains("1 个被过滤", Run("CIRCLE2REG", "ALL", "", ""));
            Assert.Single(Entities<Region>());
            Assert.Single(Entities<Circle>());
        }

        [Fact]
        public void Lines2PolyJoinsTouchingLinesIntoOneClosedPolylineOfTheirLength()
        {
            // Four lines run head to tail around a 1000 by 500 rectangle, two of them drawn in
            // reverse. The joined polyline has perimeter 3000, area 500000 and one vertex per
            // corner.
            Line("0,0", "1000,0"); Line("1000,500", "1000,0"); Line("1000,500", "0,500"); Line("0,500", "0,0");
            Assert.Contains("LINES2POLY 完成", Run("LINES2POLY", "ALL", ""));
            var pl = Entities<Polyline>().Single();
            Assert.True(pl.Closed);
            Assert.Equal(3000, pl.Length, 6);
            Assert.Equal(500000, pl.Area, 6);
            Assert.Equal(4, pl.NumberOfVertices);
        }

        [Fact]
        public void Lines2PolyTakesAnOpenPolylineWithoutRepeatingItsLastVertex()
        {
            // The polyline already holds three vertices and the two lines add one more corner.
            // Four vertices means the shared end at 1000,500 and the closing point 0,0 are not
            // added twice.
            Run("PLINE", "0,0", "1000,0", "1000,500", ""); Line("1000,500", "0,500"); Line("0,500", "0,0");
            Run("LINES2POLY", "ALL", "");
            var pl = Entities<Polyline>().Last();
            Assert.Equal((4, 500000.0), (pl.NumberOfVertices, Math.Round(pl.Area, 6)));
        }

        [Fact]
        public void Lines2PolyRunsAnArcMetAtItsEndClockwise()
        {
            // The asserted numbers are those of a quarter circle of radius 1000 about 0,0, closed
            // by two radii: area π·1000²/4 and length 2·1000 + π·1000/2. The arc is reached at
            // 0,1000, its end, so it is run backwards.
            Line("0,0", "0,1000"); Run("ARC", "0,0", "1000,0", "0,1000"); Line("1000,0", "0,0");
            Assert.Contains("LINES2POLY 完成", Run("LINES2POLY", "ALL", ""));
            var pl = Entities<Polyline>().Single();
            Assert.Equal(Math.PI * 1000000 / 4, pl.Area, 6);
            Assert.Equal(2000 + Math.PI * 500, pl.Length, 6);
        }

        [Fact]
        public void Lines2PolyClosesEndsWithinFiftyAndTheOpenSide()
        {
            // The 30 gap between 1000,0 and 1030,0 is bridged and the open left side from 0,500 to
            // 0,0 is closed. This gives a 1030 by 500 outline of area 515000.
            Line("0,0", "1000,0"); Line("1030,0", "1030,500"); Line("1030,500", "0,500");
            Run("LINES2POLY", "ALL", "");
            Assert.Equal(1030 * 500, Entities<Polyline>().Single().Area, 6);
        }

        [Fact]
        public void Lines2PolyMarksAWiderGapWithARedPointAndDrawsNoPolyline()
        {
            // A 200 gap is too wide to bridge, so the gap is marked with a point of colour index 1
            // instead.
            Line("0,0", "1000,0"); Line("1200,0", "1200,500");
            Assert.Contains("❌ 断点", Run("LINES2POLY", "ALL", ""));
            Assert.Empty(Entities<Polyline>());
            Assert.Equal(1, Entities<DBPoint>().Single().ColorIndex);
        }

        [Fact]
        public void NCurveSplitByCrossKeepsEachCurveBetweenItsFirstAndLastCrossing()
        {
            // Two horizontal and two vertical lines form a grid, and every line is crossed at 100
            // and 200. Each line yields one piece of length 100 between those crossings. Skip(4)
            // passes over the four lines drawn here.
            Line("0,100", "300,100"); Line("0,200", "300,200"); Line("100,0", "100,300"); Line("200,0", "200,300");
            Assert.Contains("已生成 4 条", Run("NCurveSplitByCross", "ALL", ""));
            var pieces = Entities<Line>().Skip(4).ToList();
            Assert.Equal(4, pieces.Count);
            Assert.All(pieces, l => Assert.Equal(100, l.Length, 6));
            Assert.Contains(pieces, l => l.StartPoint.X == 100 && l.StartPoint.Y == 100 && l.EndPoint.Y == 200);
        }

        [Fact]
        public void NCurveSplitByCrossKeepsThePieceOfACurveStartingAtACrossing()
        {
            // Only the vertical line has two crossings, at 100,0 (its own start) and at 100,200.
            // Each horizontal line is crossed once, so exactly one piece, from 100,0 to 100,200,
            // is made.
            Line("0,0", "300,0"); Line("100,0", "100,300"); Line("0,200", "300,200");
            Assert.Contains("已生成 1 条", Run("NCurveSplitByCross", "ALL", ""));
            var piece = Entities<Line>().Last();
            Assert.Equal((100.0, 0.0, 100.0, 200.0), (piece.StartPoint.X, piece.StartPoint.Y, piece.EndPoint.X, piece.EndPoint.Y));
        }

        [Fact]
        public void NCurveSplitByCrossNeedsTwoCurvesAndTwoCrossingsOnOne()
        {
            Line("0,0", "300,0");
            // L selects only the last line, a single curve, which is refused. Adding a line that
            // crosses it once gives each curve a single crossing, so no piece is made and both
            // curves stay.
            Assert.Contains("至少选择两条曲线。", Run("NCurveSplitByCross", "L", ""));
            Line("100,-50", "100,50");
            Assert.Contains("没有生成任何子段", Run("NCurveSplitByCross", "ALL", ""));
            Assert.Equal(2, Entities<Curve>().Count);
        }

        [Fact]
        public void TlDrawLineDrawsALineBetweenTheTwoPoints()
        {
            // A 30 by 40 step makes a 3-4-5 triangle, so the line is 50 long. Cancelling the
            // second point of the next run draws nothing.
            Assert.Contains("已绘制直线。", Run("TL_DRAWLINE", "0,0", "30,40"));
            Assert.Equal(50, Entities<Line>().Single().Length, 6);
            Run("TL_DRAWLINE", "0,0", "ESC");
            Assert.Single(Entities<Line>());
        }

        [Fact]
        public void TldMakeBlockDefinesTheMarkAndTldInsMarkInsertsIt()
        {
            HostFixture.Ui(() =>
            {
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)tr.GetObject(Db.BlockTableId, OpenMode.ForRead);
                    // The block table belongs to the drawing shared across tests, so a mark
                    // definition left there is erased; this makes TLDINSMARK refuse first.
                    if (bt.Has("FENTAREL_MARK")) tr.GetObject(bt["FENTAREL_MARK"], OpenMode.ForWrite).Erase();   // made by an earlier test
                    tr.Commit();
                }
            });
            Assert.Contains("未找到块定义，请先执行 TLDMAKEBLOCK。", Run("TLDINSMARK"));
            // TLDMAKEBLOCK runs a second time with the definition already in place, before the
            // mark is inserted at 50,60.
            Run("TLDMAKEBLOCK", "TLDMAKEBLOCK", "TLDINSMARK", "50,60");
            var mark = Entities<BlockReference>().Single();
            Assert.Equal(new[] { 50.0, 60.0 }, new[] { mark.Position.X, mark.Position.Y });
            Assert.Equal("FENTAREL_MARK", mark.Name);
        }
    }
}
