using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace RegionToolkit.Tests
{
    public class StandaloneCommandTests : HostTest
    {
        [Fact]
        public void SafeRegionTurnsAClosedPolylineIntoARegionOfItsArea()
        {
            Rectangle(0, 0, 1000, 500);
            var output = Run("SafeRegion", "ALL", "");
            Assert.Contains("已成功创建 1 个面域", output);
            Assert.Equal(500000, Entities<Region>().Single().Area, 6);
        }

    }
}
