/*
 * Mutable holder of raster output settings; Transform starts as six zeros.
 */
namespace Basemap;

public sealed class RenderOptions
{
    public int Width;
    public int Height;
    public int RasterCount;
    public double Scale;
    public string ImagePath = "";
    public string Folder = "";
    public double[] Transform = new double[6];
}
