using System;

namespace App
{
    /// <summary>
    /// Plain mutable holder; Label defaults to empty, Index to -1, Scale to 1.
    /// </summary>
    public sealed class WarpSettings
    {
        public double Left;
        public double Top;
        public ViewKind Source;
        public double Width;

        public byte ThresholdR;
        public byte ThresholdG;
        public byte ThresholdB;
        public byte ThresholdA;

        public byte Fill;
        public byte Tint;

        public bool Invert;
        public bool Smooth;

        public string Label = "";

        public int Index = -1;

        public double Scale = 1.0;
    }
}
