using System;

namespace Basemap
{
    public sealed class RasterOptions
    {
        public PointMode Parent;
        /// <summary>
        /// Starts as an empty array, never null, unless reassigned.
        /// </summary>
        public double[] Coordinates = Array.Empty<double>();
        public bool IsVisible;
        /// <summary>
        /// 255 is the top of the byte range.
        /// </summary>
        public byte Opacity = 255;
        public float Contrast = 1.0f;
        public bool IsSelected;
        public int Layer;
        public string GroupName = "";
        public string SourceFile = "";
        public string Notes = "";
        public float[]? Pixels;
        public double ScaleX;
        public double ScaleY;
        public double OriginX;
        public double OriginY;
        public bool IsEnabled;
    }
}
