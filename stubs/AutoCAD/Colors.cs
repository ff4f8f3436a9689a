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
        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, -1, red, green, blue);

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
                default: return System.Drawing.Color.White;
            }
        }

        public override string ToString() => IsByLayer ? "BYLAYER" : IsByBlock ? "BYBLOCK" : ColorMethod == ColorMethod.ByColor ? $"{Red},{Green},{Blue}" : ColorIndex.ToString();
        public override bool Equals(object obj) => obj is Color c && c.ColorMethod == ColorMethod && c.ColorIndex == ColorIndex && c.Red == Red && c.Green == Green && c.Blue == Blue;
        public override int GetHashCode() => ColorIndex ^ (Red << 16 | Green << 8 | Blue);
    }
}
