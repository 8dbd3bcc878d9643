// Stand-in for the CAD host API (nanoCAD Teigha.Colors / AutoCAD Autodesk.AutoCAD.Colors), not the real host.
#if NANOCAD
namespace Teigha.Colors
#else
namespace Autodesk.AutoCAD.Colors
#endif
{
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195 }

    public sealed class Color
    {
        Color(ColorMethod method, System.Drawing.Color rgb) { ColorMethod = method; ColorValue = rgb; }
        public ColorMethod ColorMethod { get; }
        public System.Drawing.Color ColorValue { get; }
        public byte Red => ColorValue.R;
        public byte Green => ColorValue.G;
        public byte Blue => ColorValue.B;
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
        public bool IsByColor => ColorMethod == ColorMethod.ByColor;
        public static Color FromRgb(byte r, byte g, byte b) => new Color(ColorMethod.ByColor, System.Drawing.Color.FromArgb(r, g, b));
        public static Color FromColorIndex(ColorMethod method, short index) => method switch
        {
            ColorMethod.ByLayer => new Color(method, Aci(7)),
            ColorMethod.ByBlock => new Color(method, Aci(7)),
            _ => new Color(ColorMethod.ByAci, Aci(index))
        };

        // AutoCAD Color Index: 1..9 named colours, 10..249 a hue wheel (15° steps, five shades, odd = pale), 250..255 greys.
        static System.Drawing.Color Aci(int i)
        {
            int[] basic = { 0x000000, 0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF, 0xFFFFFF, 0x808080, 0xC0C0C0 };
            if (i >= 0 && i <= 9) return System.Drawing.Color.FromArgb(basic[i] | unchecked((int)0xFF000000));
            if (i >= 250) { int g = 51 + (i - 250) * 41; return System.Drawing.Color.FromArgb(g, g, g); }
            double h = (i / 10 - 1) * 15 / 60.0, v = new[] { 1.0, 0.8, 0.6, 0.5, 0.3 }[i % 10 / 2], s = i % 2 == 1 ? 0.5 : 1.0;
            double C(double n) { double k = (n + h) % 6; return v * (1 - s * Math.Max(0, Math.Min(Math.Min(k, 4 - k), 1))); }
            return System.Drawing.Color.FromArgb((int)(C(5) * 255), (int)(C(3) * 255), (int)(C(1) * 255));
        }
    }

    public struct EntityColor
    {
        internal EntityColor(Color c) { IsByLayer = c.IsByLayer; IsByBlock = c.IsByBlock; IsByColor = c.IsByColor; Red = c.Red; Green = c.Green; Blue = c.Blue; }
        public bool IsByLayer { get; }
        public bool IsByBlock { get; }
        public bool IsByColor { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public struct Transparency
    {
        public Transparency(byte alpha) { Alpha = alpha; }
        public byte Alpha { get; }
    }
}
