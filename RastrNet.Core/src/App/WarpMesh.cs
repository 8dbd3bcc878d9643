/*
 * Holds a plain mutable record of a Kind value, origin/end coordinates, a radius, a list of
 * control points, an RGB shade and a stroke width defaulting to 1; it has no behaviour of its own.
 */
using System.Collections.Generic;

namespace App
{
    public sealed class WarpMesh
    {
        public SortOrder Kind;

        public double OriginX;
        public double OriginY;
        public double EndX;
        public double EndY;
        public double Radius;

        public System.Collections.Generic.List<System.ValueTuple<double, double>> ControlPoints;

        public byte ShadeR;
        public byte ShadeG;
        public byte ShadeB;

        public int StrokeWidth = 1;
    }
}
