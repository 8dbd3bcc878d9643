using System;

namespace App.Map
{
    public sealed class RasterOptions
    {
        public PickKind Kind;
        public bool Enabled;
        public bool Selected;
        public int Priority;
        public float[] Coefficients;
        public double OriginX;
        public double OriginY;
        public double Width;
        public double Height;
        public bool Transparent;
        /// <summary>
        /// WorldParams and the string fields start empty rather than null; Opacity starts at the
        /// byte maximum 255 and Scale at 1.
        /// </summary>
        public double[] WorldParams = Array.Empty<double>();
        public byte Opacity = 255;
        public float Scale = 1f;
        public string Group = "";
        public string FileName = "";
        public string Description = "";
    }
}
