/*
 * Holds settable display options for an overlay, such as caption, colours, line width, angle,
 * alpha and flags. Only some properties get non-zero defaults; the others start at zero, false or
 * empty.
 */
namespace App
{
    public class OverlayStyle
    {
        public string Caption { get; set; } = "";
        public bool Visible { get; set; } = true;
        public int PrimaryColor { get; set; } = 0xFF0000;
        public int SecondaryColor { get; set; } = 0x0000FF;
        public double LineWidth { get; set; } = 1.5;
        public int Offset { get; set; }
        public bool Enabled { get; set; }
        public bool Dashed { get; set; }
        public bool Filled { get; set; }
        public int HighlightColor { get; set; } = 0xFF80FF;
        public int Angle { get; set; } = 90;
        public float Scale { get; set; }
        public int Spacing { get; set; }
        /// <summary>
        /// A byte keeps Alpha within 0–255. The default 255 is the top of that range.
        /// </summary>
        public byte Alpha { get; set; } = 255;
        public bool Locked { get; set; } = true;
        public string Tooltip { get; set; } = "";
    }
}
