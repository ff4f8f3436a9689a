// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Colors): not the real library.
namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195, Foreground = 197, None = 200 }

    public sealed class Color
    {
        private Color(ColorMethod method, short index, byte r, byte g, byte b) { ColorMethod = method; ColorIndex = index; Red = r; Green = g; Blue = b; }
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;

        public static Color FromColorIndex(ColorMethod method, short index)
        {
            if (method == ColorMethod.ByLayer) index = 256;
            else if (method == ColorMethod.ByBlock) index = 0;
            var c = Aci(index);
            return new Color(method, index, c.R, c.G, c.B);
        }
        /// <summary>A true colour answers the nearest ACI index as its ColorIndex.</summary>
        public static Color FromRgb(byte red, byte green, byte blue)
        {
            short nearest = 1;
            int best = int.MaxValue;
            for (short i = 1; i < 256; i++)
            {
                var a = Aci(i);
                int d = Square(a.R - red) + Square(a.G - green) + Square(a.B - blue);
                if (d < best) { best = d; nearest = i; }
            }
            return new Color(ColorMethod.ByColor, nearest, red, green, blue);
        }
        private static int Square(int d) => d * d;

        private static System.Drawing.Color Aci(short i)
        {
            switch (i)
            {
                case 1: return System.Drawing.Color.Red;
                case 2: return System.Drawing.Color.Yellow;
                case 3: return System.Drawing.Color.Lime;
                case 4: return System.Drawing.Color.Cyan;
                case 5: return System.Drawing.Color.Blue;
                case 6: return System.Drawing.Color.Magenta;
                case 8: return System.Drawing.Color.Gray;
                case 9: return System.Drawing.Color.Silver;
                default:
                    // An approximation of the ACI table: 10–249 are 24 hues of 15° in five shades, even
                    // indices full colour and odd ones half saturated; 250–255 are greys.
                    if (i >= 250 && i <= 255) { int g = 51 + (i - 250) * 40; return System.Drawing.Color.FromArgb(g, g, g); }
                    if (i < 10 || i > 249) return System.Drawing.Color.White;
                    double v = new[] { 1.0, 0.8, 0.6, 0.5, 0.3 }[i % 10 / 2] * 255, s = i % 2 == 0 ? 1.0 : 0.5, h = (i / 10 - 1) / 4.0;
                    System.Func<int, int> f = k => (int)System.Math.Round(v - v * s * System.Math.Max(0, System.Math.Min(1, System.Math.Min((k + h) % 6, 4 - (k + h) % 6))));
                    return System.Drawing.Color.FromArgb(f(5), f(3), f(1));
            }
        }

        public override string ToString() => IsByLayer ? "BYLAYER" : IsByBlock ? "BYBLOCK" : ColorMethod == ColorMethod.ByColor ? $"{Red},{Green},{Blue}" : ColorIndex.ToString();
        public override bool Equals(object obj) => obj is Color c && c.ColorMethod == ColorMethod && c.ColorIndex == ColorIndex && c.Red == Red && c.Green == Green && c.Blue == Blue;
        public override int GetHashCode() => ColorIndex ^ (Red << 16 | Green << 8 | Blue);
    }
}
