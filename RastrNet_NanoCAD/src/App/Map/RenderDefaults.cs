/*
 * Holds mutable render settings with defaults: which entity kinds to include, line width, quality,
 * three alpha levels, and a light grey fill of 245,245,245.
 */
namespace App.Map
{
    public sealed class RenderDefaults
    {
        public bool IncludeEntities = true;
        public bool IncludeText = true;
        public bool IncludeHatches = true;
        public double DefaultLineWidth = 2.0;
        public int Quality = 1;
        public byte DefaultAlpha = 20;
        public byte FallbackAlpha = 20;
        public byte MinimumAlpha = 20;
        public byte FillRed = 245;
        public byte FillGreen = 245;
        public byte FillBlue = 245;
    }
}
