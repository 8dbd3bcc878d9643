/*
 * Checks coordinate conversions. A UTM 37N point from the catalogue goes to Web Mercator and back,
 * a proj4 string naming GSK2011 gets that ellipsoid, and a local grid point converts to a WGS 84
 * position near Moscow and back.
 */
using App;
using RastrNet.Core.Transforms;
using Xunit;

namespace RastrNet.Tests.Core
{
    public class TransformTests
    {
        // 55.75°N 38.5°E in WGS 84 / UTM 37N (Krüger series): E 468615.238, N 6178369.029;
        // in Web Mercator: 4285800.396, 7508807.851.
        [Fact]
        public void CatalogUtmZone_RoundTripsKnownPointThroughWebMercator()
        {
            var cs = CrsCatalog.Resolve("EPSG:32637", null, null);
            var (mx, my) = GeodeticTransforms.ProjectWithDatum(468615.238, 6178369.029, cs);
            Assert.Equal(4285800.396, mx, 1);
            Assert.Equal(7508807.851, my, 1);
            var (x, y) = GeodeticTransforms.UnprojectWithDatum(mx, my, cs);
            Assert.Equal(468615.238, x, 2);
            Assert.Equal(6178369.029, y, 2);
        }

        [Fact]
        public void Proj4Gsk2011_TakesTheGsk2011Ellipsoid()
        {
            // The first argument is empty, so the proj4 string defines the system, and the third
            // argument is only its display name.
            var e = CrsCatalog.Resolve("", "+proj=tmerc +lat_0=0 +lon_0=39 +k=1 +x_0=500000 +y_0=0 +ellps=GSK2011 +units=m", "ГСК-2011 / 39").Ellipsoid;
            Assert.Equal(6378136.5, e.SemiMajorAxis);
            // Inverse flattening is compared to six decimals, which catches an ellipsoid that
            // differs only slightly from the GSK2011 values.
            Assert.Equal(298.2564151, 1 / e.Flattening, 6);
        }

        [Fact]
        public void LocalGridCentre_RoundTripsAndLandsNearMoscow()
        {
            var cs = GeodeticTransforms.Projection.Msk50Zone2();
            var (lat, lon) = GeodeticTransforms.ProjectToWgs84(2250000, 460000, cs);
            Assert.InRange(lat, 55.5, 56.0);
            Assert.InRange(lon, 38.45, 38.52);
            var (x, y) = GeodeticTransforms.UnprojectFromWgs84(lat, lon, cs);
            Assert.Equal(2250000, x, 2);
            Assert.Equal(460000, y, 2);
        }
    }
}
