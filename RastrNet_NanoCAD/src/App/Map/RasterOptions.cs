using System;

namespace App.Map
{
    public sealed class RasterOptions
    {
        public PickKind Kind;
        public bool IsClosed;
        public bool IsSelected;
        public int Color;
        public float[] Coefficients;
        public double OriginX;
        public double OriginY;
        public double TextHeight;
        public double Rotation;
        public bool IsAttribute;
        /// <summary>
        /// Coordinates and the string fields start empty rather than null; Opacity starts at the
        /// byte maximum 255 and LineWidth at 1.
        /// </summary>
        public double[] Coordinates = Array.Empty<double>();
        public byte Opacity = 255;
        public float LineWidth = 1f;
        public string LayerName = "";
        public string Text = "";
        public string Description = "";
    }
}
