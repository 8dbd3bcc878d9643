using System;

namespace App
{
    /// <summary>
    /// Plain mutable holder; Label defaults to empty, LineStep to -1, LineHeight to 1.
    /// </summary>
    public sealed class WarpSettings
    {
        public double Left;
        public double Top;
        public ViewKind Align;
        public double Angle;

        public byte TextR;
        public byte TextG;
        public byte TextB;
        public byte HaloR;

        public byte HaloG;
        public byte HaloB;

        public bool OwnTextColor;
        public bool OwnHaloColor;

        public string Label = "";

        public int LineStep = -1;

        public double LineHeight = 1.0;
    }
}
