/*
 * Converts coordinates between local transverse Mercator grids on other ellipsoids and WGS-84, in
 * radians, degrees, spherical Web Mercator metres and ellipsoidal Mercator metres. A local point
 * goes through TransverseMercatorInverse to latitude/longitude on the grid's ellipsoid, then
 * GeodeticToGeocentric to Earth-centred XYZ. HelmertForward then shifts it into WGS-84,
 * GeocentricToGeodetic puts it back on the WGS-84 ellipsoid, and the result is finally converted
 * to Web Mercator. The reverse path runs the mirror steps with HelmertInverse, and the
 * degree-based and ellipsoidal Mercator entry points are built on that chain. A Projection value
 * carries everything a grid needs (ellipsoid, origin, scale, false offsets and seven datum
 * parameters), and the class keeps no state between calls.
 */
using System;

namespace App
{
    public static class GeodeticTransforms
    {
        /// <summary>
        /// Ellipsoid constants in metres; each e² matches f(2 − f). For example, the WGS-84 f ≈
        /// 0.0033528 gives e² ≈ 0.0066944.
        /// </summary>
        public const double SemiMajorAxisKrasovsky = 6378245.0;
        public const double FlatteningKrasovsky = 0.003352329869259135;
        public const double EccentricitySquaredKrasovsky = 0.006693421622965943;

        public const double SemiMajorAxisBessel = 6377397.155;
        public const double FlatteningBessel = 0.003342773182174806;
        public const double EccentricitySquaredBessel = 0.006674372231802145;

        /// <summary>
        /// Used by the ellipsoidal Mercator methods; the other methods multiply by Math.PI / 180.0
        /// inline instead.
        /// </summary>
        public const double DegreesToRadians = 0.017453292519943295;
        public const double RadiansToDegrees = 57.29577951308232;

        public const double WgsSemiMajorAxis = 6378137.0;
        public const double WgsFlattening = 0.0033528106647474805;
        public const double WgsEccentricitySquared = 0.0066943799901413165;

        public const double SemiMajorAxisWgs72 = 6378135.0;
        public const double FlatteningWgs72 = 0.003352779454167505;
        public const double EccentricitySquaredWgs72 = 0.006694317778266722;

        public const double SemiMajorAxisGsk2011 = 6378136.5;
        public const double FlatteningGsk2011 = 0.003352819752979053;
        public const double EccentricitySquaredGsk2011 = 0.0066943981056621395;

        public const double WebMercatorExtent = 20037508.342789244;

        /// <summary>
        /// Converts the Helmert rotations, which Datum7Params holds in arc seconds, to radians (π /
        /// 648000).
        /// </summary>
        private const double ArcSecondToRadians = 4.84813681109536e-06;
        /// <summary>
        /// Latitude limits in radians for GeodeticToWebMercatorRad and EllipsoidalMercatorForward
        /// respectively. Mercator y grows without bound toward the poles, so inputs beyond them are
        /// pinned to them.
        /// </summary>
        private const double MaxWebMercatorLatitudeRad = 1.484422229745217;
        private const double MaxEllipsoidalMercatorLatitudeRad = 1.484422;

        // Локальные координаты -> Web Mercator (через пересчёт датума в WGS-84)
        public static (double X, double Y) ProjectWithDatum(double x, double y, Projection cs, double height = 0.0)
        {
            var (lat, lon) = TransverseMercatorInverse(x, y, cs);
            // Height counts as above the local ellipsoid and enters only here.
            // GeocentricToGeodetic returns no height, so only latitude and longitude continue.
            var ecef = GeodeticToGeocentric(lat, lon, height, cs.Ellipsoid);
            // The datum shift is defined on Earth-centred coordinates, so it has to sit between
            // the two geocentric conversions rather than act on angles.
            ecef = HelmertForward(ecef, cs.DatumShift);
            var (wgsLat, wgsLon) = GeocentricToGeodetic(ecef.X, ecef.Y, ecef.Z, Ellipsoid.Wgs84());
            // The output is spherical Web Mercator metres, so latitudes beyond
            // MaxWebMercatorLatitudeRad come out clamped.
            return GeodeticToWebMercatorRad(wgsLat, wgsLon);
        }

        // Web Mercator -> локальные координаты
        public static (double X, double Y) UnprojectWithDatum(double mercX, double mercY, Projection cs, double height = 0.0)
        {
            var (lat, lon) = WebMercatorToGeodeticRad(mercX, mercY);
            // On this side the height is taken as above WGS-84, mirroring ProjectWithDatum, where
            // it is above the local ellipsoid.
            var ecef = GeodeticToGeocentric(lat, lon, height, Ellipsoid.Wgs84());
            // HelmertInverse undoes HelmertForward only to first order in the small rotations and
            // scale. Together with the truncated projection series, this means a round trip
            // through ProjectWithDatum and UnprojectWithDatum returns close to the start point,
            // not exactly to it.
            ecef = HelmertInverse(ecef, cs.DatumShift);
            var (localLat, localLon) = GeocentricToGeodetic(ecef.X, ecef.Y, ecef.Z, cs.Ellipsoid);
            return TransverseMercatorForward(localLat, localLon, cs);
        }

        /// <summary>
        /// Gives the meridian distance from the equator to lat (radians), as a series truncated at
        /// e⁶; it is odd in lat and gives 0 at lat = 0. TransverseMercatorForward uses the
        /// difference m − m0 to count northing from LatitudeOrigin, and TransverseMercatorInverse
        /// uses it inside its refinement loop.
        /// </summary>
        private static double MeridianArc(double lat, double a, double e2)
        {
            double e4 = e2 * e2;
            double e6 = e4 * e2;
            return a * ((1.0 - e2 / 4.0 - 3.0 * e4 / 64.0 - 5.0 * e6 / 256.0) * lat
                - (3.0 * e2 / 8.0 + 3.0 * e4 / 32.0 + 45.0 * e6 / 1024.0) * Math.Sin(2.0 * lat)
                + (15.0 * e4 / 256.0 + 45.0 * e6 / 1024.0) * Math.Sin(4.0 * lat)
                - 35.0 * e6 / 3072.0 * Math.Sin(6.0 * lat));
        }

        // Широта/долгота (радианы) -> прямоугольные координаты проекции
        public static (double X, double Y) TransverseMercatorForward(double lat, double lon, Projection p)
        {
            double a = p.Ellipsoid.SemiMajorAxis;
            double e2 = p.Ellipsoid.EccentricitySquared;
            // Latitude and longitude arrive in radians, while CentralMeridian and LatitudeOrigin
            // are stored in degrees.
            double lon0 = p.CentralMeridian * Math.PI / 180.0;
            double lat0 = p.LatitudeOrigin * Math.PI / 180.0;
            double k0 = p.ScaleFactor;

            double sinLat = Math.Sin(lat);
            double cosLat = Math.Cos(lat);
            double tanLat = Math.Tan(lat);
            // t = tan²φ and c = e'²cos²φ, where e'² = e2 / (1 − e2) is the second eccentricity
            // squared. The same e'² appears explicitly in the 58 and 330 terms below.
            double t = tanLat * tanLat;
            double t2 = t * t;
            double c = e2 / (1.0 - e2) * cosLat * cosLat;

            // a1 is the longitude offset from the central meridian scaled by cos φ. The series
            // below are powers of it, so accuracy falls off as points move away from lon0.
            double a1 = (lon - lon0) * cosLat;
            double a2 = a1 * a1;
            double a3 = a2 * a1;
            double a4 = a2 * a2;
            double a5 = a4 * a1;
            double a6 = a3 * a3;

            // n is the prime-vertical radius of curvature at lat.
            double n = a / Math.Sqrt(1.0 - e2 * sinLat * sinLat);
            double m = MeridianArc(lat, a, e2);
            double m0 = MeridianArc(lat0, a, e2);

            // x is easting: FalseEasting plus the odd-power series in a1. At lon = lon0, a1 = 0,
            // so x equals FalseEasting exactly and y reduces to FalseNorthing + k0·(m − m0). At
            // lat = lat0 as well, the result is (FalseEasting, FalseNorthing).
            double x = p.FalseEasting + k0 * n * (a1
                + (1.0 - t + c) * a3 / 6.0
                + (5.0 - 18.0 * t + t2 + 72.0 * c - 58.0 * (e2 / (1.0 - e2))) * a5 / 120.0);

            // y is northing: m − m0 plus the even-power series in a1. For Msk50Zone2,
            // LatitudeOrigin is 0, so m0 = 0 and northing counts from the equator before
            // FalseNorthing is added.
            double y = p.FalseNorthing + k0 * (m - m0 + n * tanLat * (a2 / 2.0
                + (5.0 - t + 9.0 * c + 4.0 * c * c) * a4 / 24.0
                + (61.0 - 58.0 * t + t2 + 600.0 * c - 330.0 * (e2 / (1.0 - e2))) * a6 / 720.0));

            return (x, y);
        }

        // Прямоугольные координаты проекции -> широта/долгота (радианы)
        public static (double Lat, double Lon) TransverseMercatorInverse(double x, double y, Projection p)
        {
            double a = p.Ellipsoid.SemiMajorAxis;
            double e2 = p.Ellipsoid.EccentricitySquared;
            double lon0 = p.CentralMeridian * Math.PI / 180.0;
            double lat0 = p.LatitudeOrigin * Math.PI / 180.0;
            double k0 = p.ScaleFactor;

            // Removes the false offsets and scale: m becomes the meridian distance of the
            // footpoint from the equator, and dx the unscaled distance from the central meridian.
            // ScaleFactor must be nonzero because both are divided by it.
            double m = MeridianArc(lat0, a, e2) + (y - p.FalseNorthing) / k0;
            double dx = (x - p.FalseEasting) / k0;

            double e4 = e2 * e2;
            double e6 = e4 * e2;
            // mu is the rectifying latitude of m, found by dividing by the leading coefficient of
            // MeridianArc's series.
            double mu = m / (a * (1.0 - e2 / 4.0 - 3.0 * e4 / 64.0 - 5.0 * e6 / 256.0));

            // e1 = (1 − √(1−e²)) / (1 + √(1−e²)) drives the series that turns mu into a first
            // estimate of the footpoint latitude phi.
            double e1 = (1.0 - Math.Sqrt(1.0 - e2)) / (1.0 + Math.Sqrt(1.0 - e2));
            double e1Sq = e1 * e1;
            double e1Cu = e1Sq * e1;
            double e1Qu = e1Sq * e1Sq;

            double phi = mu
                + (3.0 * e1 / 2.0 - 27.0 * e1Cu / 32.0) * Math.Sin(2.0 * mu)
                + (21.0 * e1Sq / 16.0 - 55.0 * e1Qu / 32.0) * Math.Sin(4.0 * mu)
                + 151.0 * e1Cu / 96.0 * Math.Sin(6.0 * mu)
                + 1097.0 * e1Qu / 512.0 * Math.Sin(8.0 * mu);

            // Each pass corrects phi by the remaining meridian distance divided by rho, the
            // meridian radius of curvature (the rate of meridian distance per radian). It stops
            // once the step is below 1e-14 rad or after 12 passes.
            for (int i = 0; i < 12; i++)
            {
                double s = Math.Sin(phi);
                double w = 1.0 - e2 * s * s;
                double rho = a * (1.0 - e2) / (w * Math.Sqrt(w));
                double delta = (m - MeridianArc(phi, a, e2)) / rho;
                phi += delta;
                if (Math.Abs(delta) < 1e-14)
                    break;
            }

            // n, c and t are evaluated at the footpoint latitude phi, not at the final latitude.
            double sinPhi = Math.Sin(phi);
            double cosPhi = Math.Cos(phi);
            double tanPhi = Math.Tan(phi);
            double n = a / Math.Sqrt(1.0 - e2 * sinPhi * sinPhi);
            double c = e2 / (1.0 - e2) * cosPhi * cosPhi;
            double t = tanPhi * tanPhi;
            double t2 = t * t;

            // Latitude correction series in dx (metres), with powers of n cancelling the units. At
            // dx = 0, a point on the central meridian, lat equals phi.
            double lat = phi
                - tanPhi / (2.0 * n * n) * (1.0 + c) * dx * dx
                + tanPhi / (24.0 * n * n * n * n)
                    * (5.0 + 3.0 * t + 6.0 * c - 6.0 * c * t - 3.0 * c * c - 9.0 * c * c * t)
                    * dx * dx * dx * dx;

            // d = dx / n is dimensionless. Dividing the series by cos φ turns it into a longitude
            // offset from lon0, so dx = 0 gives lon0.
            double d = dx / n;
            double lon = lon0 + (d
                - (1.0 + 2.0 * t + c) * d * d * d / 6.0
                + (5.0 + 28.0 * t + 24.0 * t2 + 6.0 * c + 8.0 * c * t) * d * d * d * d * d / 120.0) / cosPhi;

            return (lat, lon);
        }

        /// <summary>
        /// Takes angles in radians and height in metres above ell, and returns Earth-centred
        /// metres. z uses n(1 − e²) + height, the flattened counterpart of the x/y radius; lat =
        /// lon = 0 gives (a + height, 0, 0).
        /// </summary>
        private static (double X, double Y, double Z) GeodeticToGeocentric(double lat, double lon, double height, Ellipsoid ell)
        {
            double sinLat = Math.Sin(lat);
            double cosLat = Math.Cos(lat);
            double sinLon = Math.Sin(lon);
            double cosLon = Math.Cos(lon);
            double n = ell.SemiMajorAxis / Math.Sqrt(1.0 - ell.EccentricitySquared * sinLat * sinLat);

            return ((n + height) * cosLat * cosLon,
                    (n + height) * cosLat * sinLon,
                    (n * (1.0 - ell.EccentricitySquared) + height) * sinLat);
        }

        /// <summary>
        /// Inverts GeodeticToGeocentric by fixed-point iteration. Longitude comes exactly from
        /// Atan2. Latitude starts from the zero-height guess atan(z / (p(1 − e²))) and is refined
        /// with the current height h = p / cos(lat) − n until successive values differ by under
        /// 1e-15 rad or 20 passes have run. Height is computed inside the loop but not returned.
        /// </summary>
        private static (double Lat, double Lon) GeocentricToGeodetic(double x, double y, double z, Ellipsoid ell)
        {
            double lon = Math.Atan2(y, x);
            double p = Math.Sqrt(x * x + y * y);
            double lat = Math.Atan2(z, p * (1.0 - ell.EccentricitySquared));

            for (int i = 0; i < 20; i++)
            {
                double sinLat = Math.Sin(lat);
                double n = ell.SemiMajorAxis / Math.Sqrt(1.0 - ell.EccentricitySquared * sinLat * sinLat);
                double h = p / Math.Cos(lat) - n;
                double next = Math.Atan2(z, p * (1.0 - ell.EccentricitySquared * n / (n + h)));
                if (Math.Abs(next - lat) < 1e-15)
                {
                    lat = next;
                    break;
                }
                lat = next;
            }

            return (lat, lon);
        }

        /// <summary>
        /// Small-angle seven-parameter Helmert: X' = Δ + scale·(I + R)X, where R is the skew matrix
        /// of the rotations converted from arc seconds. For Pulkovo1942Shift, scale = 1 − 0.22·10⁻⁶
        /// = 0.99999978 and rz = 0.79″ ≈ 3.83·10⁻⁶ rad.
        /// </summary>
        private static (double X, double Y, double Z) HelmertForward((double X, double Y, double Z) src, Datum7Params shift)
        {
            double rx = shift.RotationX * ArcSecondToRadians;
            double ry = shift.RotationY * ArcSecondToRadians;
            double rz = shift.RotationZ * ArcSecondToRadians;
            double scale = 1.0 + shift.ScalePpm * 1e-6;

            double x = src.X;
            double y = src.Y;
            double z = src.Z;

            return (shift.DeltaX + scale * (x - rz * y + ry * z),
                    shift.DeltaY + scale * (y + rz * x - rx * z),
                    shift.DeltaZ + scale * (z - ry * x + rx * y));
        }

        /// <summary>
        /// Reverses HelmertForward in the opposite order: it subtracts the translation first, then
        /// rotates by the negated angles with scale 1 − ppm·10⁻⁶. Because 1 − s stands in for 1/(1
        /// + s), the residual is of the order of the squared angles and scale.
        /// </summary>
        private static (double X, double Y, double Z) HelmertInverse((double X, double Y, double Z) src, Datum7Params shift)
        {
            double rx = -shift.RotationX * ArcSecondToRadians;
            double ry = -shift.RotationY * ArcSecondToRadians;
            double rz = -shift.RotationZ * ArcSecondToRadians;
            double scale = 1.0 - shift.ScalePpm * 1e-6;

            double x = src.X - shift.DeltaX;
            double y = src.Y - shift.DeltaY;
            double z = src.Z - shift.DeltaZ;

            return (scale * (x - rz * y + ry * z),
                    scale * (y + rz * x - rx * z),
                    scale * (z - ry * x + rx * y));
        }

        /// <summary>
        /// Spherical Web Mercator on the WGS-84 semi-major axis: x = a·λ and y = a·ln tan(π/4 +
        /// φ/2), with φ clamped first so y stays finite. For example, φ = 0 and λ = 0.1 rad give
        /// (637813.7, 0).
        /// </summary>
        private static (double X, double Y) GeodeticToWebMercatorRad(double lat, double lon)
        {
            if (lat > MaxWebMercatorLatitudeRad) lat = MaxWebMercatorLatitudeRad;
            if (lat < -MaxWebMercatorLatitudeRad) lat = -MaxWebMercatorLatitudeRad;

            return (lon * WgsSemiMajorAxis,
                    Math.Log(Math.Tan(Math.PI / 4.0 + lat / 2.0)) * WgsSemiMajorAxis);
        }

        /// <summary>
        /// Inverts GeodeticToWebMercatorRad with the Gudermannian 2·atan(e^(y/a)) − π/2, so y = 0
        /// gives latitude 0.
        /// </summary>
        private static (double Lat, double Lon) WebMercatorToGeodeticRad(double x, double y)
        {
            double lon = x / WgsSemiMajorAxis;
            return (2.0 * Math.Atan(Math.Exp(y / WgsSemiMajorAxis)) - Math.PI / 2.0, lon);
        }

        /// <summary>
        /// Same inverse as WebMercatorToGeodeticRad, with results in degrees.
        /// </summary>
        public static (double Lat, double Lon) MercatorToGeodeticDeg(double x, double y)
        {
            double lon = x / WgsSemiMajorAxis * RadiansToDegrees;
            return ((2.0 * Math.Atan(Math.Exp(y / WgsSemiMajorAxis)) - Math.PI / 2.0) * RadiansToDegrees, lon);
        }

        /// <summary>
        /// Degree-input counterpart of GeodeticToWebMercatorRad, but with no latitude clamp.
        /// </summary>
        public static (double X, double Y) GeodeticToMercatorDeg(double lat, double lon)
        {
            double latRad = lat * Math.PI / 180.0;
            return (lon * Math.PI / 180.0 * WgsSemiMajorAxis,
                    Math.Log(Math.Tan(Math.PI / 4.0 + latRad / 2.0)) * WgsSemiMajorAxis);
        }

        // Локальные координаты -> широта/долгота WGS-84 (градусы)
        public static (double Lat, double Lon) ProjectToWgs84(double x, double y, Projection cs, double height = 0.0)
        {
            // Goes through spherical Web Mercator and straight back to degrees. The result is the
            // WGS-84 position, except that latitude is limited to the Web Mercator clamp.
            var (mercX, mercY) = ProjectWithDatum(x, y, cs, height);
            return MercatorToGeodeticDeg(mercX, mercY);
        }

        // Широта/долгота WGS-84 (градусы) -> локальные координаты
        public static (double X, double Y) UnprojectFromWgs84(double lat, double lon, Projection cs, double height = 0.0)
        {
            // The unclamped degree conversion is used here, and UnprojectWithDatum immediately
            // reverses it.
            var (mercX, mercY) = GeodeticToMercatorDeg(lat, lon);
            return UnprojectWithDatum(mercX, mercY, cs, height);
        }

        /// <summary>
        /// Mercator on the WGS-84 ellipsoid: the tan term is multiplied by ((1 − e sinφ)/(1 + e
        /// sinφ))^(e/2), which is below 1 for φ &gt; 0. This makes |y| smaller than the spherical
        /// value, while x is the same. Input is in degrees, and latitude is clamped to
        /// MaxEllipsoidalMercatorLatitudeRad.
        /// </summary>
        public static (double X, double Y) EllipsoidalMercatorForward(double lat, double lon)
        {
            double a = WgsSemiMajorAxis;
            double e = Math.Sqrt(WgsEccentricitySquared);
            double phi = lat * DegreesToRadians;
            double lambda = lon * DegreesToRadians;

            if (phi > MaxEllipsoidalMercatorLatitudeRad) phi = MaxEllipsoidalMercatorLatitudeRad;
            if (phi < -MaxEllipsoidalMercatorLatitudeRad) phi = -MaxEllipsoidalMercatorLatitudeRad;

            double sinPhi = Math.Sin(phi);
            double x = a * lambda;
            double y = a * Math.Log(Math.Tan(Math.PI / 4.0 + phi / 2.0)
                * Math.Pow((1.0 - e * sinPhi) / (1.0 + e * sinPhi), e / 2.0));
            return (x, y);
        }

        /// <summary>
        /// Inverts EllipsoidalMercatorForward by repeating φ = π/2 − 2·atan(ts·factor(φ)) from the
        /// spherical start value. It always runs 8 passes, with no convergence test, and returns
        /// degrees.
        /// </summary>
        public static (double Lat, double Lon) EllipsoidalMercatorInverse(double x, double y)
        {
            double a = WgsSemiMajorAxis;
            double e = Math.Sqrt(WgsEccentricitySquared);
            double lambda = x / a;
            double ts = Math.Exp(-y / a);
            double phi = Math.PI / 2.0 - 2.0 * Math.Atan(ts);

            for (int i = 0; i < 8; i++)
            {
                double sinPhi = Math.Sin(phi);
                phi = Math.PI / 2.0 - 2.0 * Math.Atan(ts * Math.Pow((1.0 - e * sinPhi) / (1.0 + e * sinPhi), e / 2.0));
            }

            return (phi * RadiansToDegrees, lambda * RadiansToDegrees);
        }

        /// <summary>
        /// Converts local grid coordinates to WGS-84 degrees (through the Web Mercator latitude
        /// clamp), then to ellipsoidal Mercator metres.
        /// </summary>
        public static (double X, double Y) ProjectToEllipsoidalMercator(double x, double y, Projection cs, double height = 0.0)
        {
            var (lat, lon) = ProjectToWgs84(x, y, cs, height);
            return EllipsoidalMercatorForward(lat, lon);
        }

        /// <summary>
        /// Ellipsoid parameters in metres. The transforms in this class read SemiMajorAxis and
        /// EccentricitySquared; the factories fill all four fields.
        /// </summary>
        public struct Ellipsoid
        {
            public double SemiMajorAxis;
            public double Flattening;
            public double EccentricitySquared;
            public double SemiMinorAxis;

            public static Ellipsoid Krasovsky1940() => new Ellipsoid
            {
                SemiMajorAxis = SemiMajorAxisKrasovsky,
                Flattening = FlatteningKrasovsky,
                EccentricitySquared = EccentricitySquaredKrasovsky,
                SemiMinorAxis = 6356863.018773047
            };

            public static Ellipsoid Bessel1841() => new Ellipsoid
            {
                SemiMajorAxis = SemiMajorAxisBessel,
                Flattening = FlatteningBessel,
                EccentricitySquared = EccentricitySquaredBessel,
                SemiMinorAxis = 6356078.962818189
            };

            public static Ellipsoid Wgs84() => new Ellipsoid
            {
                SemiMajorAxis = WgsSemiMajorAxis,
                Flattening = WgsFlattening,
                EccentricitySquared = WgsEccentricitySquared,
                SemiMinorAxis = 6356752.314245179
            };

            public static Ellipsoid Wgs72() => new Ellipsoid
            {
                SemiMajorAxis = SemiMajorAxisWgs72,
                Flattening = FlatteningWgs72,
                EccentricitySquared = EccentricitySquaredWgs72,
                SemiMinorAxis = 6356750.520016094
            };

            public static Ellipsoid Gsk2011() => new Ellipsoid
            {
                SemiMajorAxis = SemiMajorAxisGsk2011,
                Flattening = FlatteningGsk2011,
                EccentricitySquared = EccentricitySquaredGsk2011,
                SemiMinorAxis = 6356751.757955603
            };
        }

        /// <summary>
        /// Parameters taking local-datum geocentric coordinates to WGS-84: translations in the
        /// metres of the geocentric frame, rotations in arc seconds and scale in parts per million.
        /// </summary>
        public struct Datum7Params
        {
            public double DeltaX;
            public double DeltaY;
            public double DeltaZ;
            public double RotationX;
            public double RotationY;
            public double RotationZ;
            public double ScalePpm;

            public static Datum7Params Pulkovo1942Shift => new Datum7Params
            {
                DeltaX = 23.57,
                DeltaY = -140.95,
                DeltaZ = -79.8,
                RotationX = 0.0,
                RotationY = 0.35,
                RotationZ = 0.79,
                ScalePpm = -0.22
            };

            public static Datum7Params MggtShift => new Datum7Params
            {
                DeltaX = 316.151,
                DeltaY = 78.924,
                DeltaZ = 589.65,
                RotationX = -1.57273,
                RotationY = 2.69209,
                RotationZ = 2.34693,
                ScalePpm = 8.4507
            };

            public override string ToString()
            {
                return string.Format("dx={0}, dy={1}, dz={2}, rx={3}, ry={4}, rz={5}, s={6}",
                    DeltaX, DeltaY, DeltaZ, RotationX, RotationY, RotationZ, ScalePpm);
            }
        }

        /// <summary>
        /// A local transverse Mercator grid: angles in degrees, offsets in metres, ScaleFactor as
        /// k0, plus the ellipsoid and datum shift used by ProjectWithDatum. default(Projection) has
        /// ScaleFactor 0, and each factory assigns every field after starting from it.
        /// </summary>
        public struct Projection
        {
            public string Name;
            public Ellipsoid Ellipsoid;
            public double CentralMeridian;
            public double LatitudeOrigin;
            public double ScaleFactor;
            public double FalseEasting;
            public double FalseNorthing;
            public Datum7Params DatumShift;

            public static Projection Msk50Zone2()
            {
                var p = default(Projection);
                p.Name = "МСК-50 зона 2";
                p.Ellipsoid = Ellipsoid.Krasovsky1940();
                p.CentralMeridian = 38.483333333333;
                p.LatitudeOrigin = 0.0;
                p.ScaleFactor = 1.0;
                p.FalseEasting = 2250000.0;
                p.FalseNorthing = -5712900.566;
                p.DatumShift = Datum7Params.Pulkovo1942Shift;
                return p;
            }

            public static Projection Mggt()
            {
                var p = default(Projection);
                p.Name = "МГГТ";
                p.Ellipsoid = Ellipsoid.Bessel1841();
                p.CentralMeridian = 37.5;
                // With a nonzero LatitudeOrigin, northing counts from that parallel through m −
                // m0, and the point (CentralMeridian, LatitudeOrigin) maps to (16.098, 14.512).
                p.LatitudeOrigin = 55.66666666667;
                p.ScaleFactor = 1.0;
                p.FalseEasting = 16.098;
                p.FalseNorthing = 14.512;
                p.DatumShift = Datum7Params.MggtShift;
                return p;
            }

            public static Projection Msk11Zone4()
            {
                var p = default(Projection);
                p.Name = "МСК-11 зона 4 Республика Коми";
                p.Ellipsoid = Ellipsoid.Krasovsky1940();
                p.CentralMeridian = 50.03333333333;
                p.LatitudeOrigin = 0.0;
                p.ScaleFactor = 1.0;
                p.FalseEasting = 4400000.0;
                p.FalseNorthing = -6211057.628;
                p.DatumShift = Datum7Params.Pulkovo1942Shift;
                return p;
            }
        }
    }
}
