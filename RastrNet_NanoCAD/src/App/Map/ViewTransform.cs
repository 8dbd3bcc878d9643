namespace App.Map;

/// <summary>
/// What BaseMapBuilder returns: the PNG path, its folder, width and height in pixels, the GDAL
/// geotransform (Coefficients), the raster count and the units per pixel (Scale).
/// </summary>
public sealed class ViewTransform
{
    public string PngPath = "";
    public string Folder = "";
    public int Width;
    public int Height;
    public double[] Coefficients = new double[6];
    public int RasterCount;
    public double Scale;
}
