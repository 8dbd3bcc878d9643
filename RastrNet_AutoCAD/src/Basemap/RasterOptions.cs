/*
 * Mutable holder of public fields with defaults: opacity 255, line width 1, empty strings and
 * coordinate array, and null Pixels. Nothing here validates or links the fields.
 */
using System;

namespace Basemap
{
    public sealed class RasterOptions
    {
        public PointMode Kind;
        public double[] Coordinates = Array.Empty<double>();
        public bool IsClosed;
        public byte Opacity = 255;
        public float LineWidth = 1.0f;
        public bool IsSelected;
        public int Color;
        public string LayerName = "";
        public string Text = "";
        public string Notes = "";
        public float[]? Pixels;
        public double OriginX;
        public double OriginY;
        public double TextHeight;
        public double Rotation;
        public bool IsAttribute;
    }
}
