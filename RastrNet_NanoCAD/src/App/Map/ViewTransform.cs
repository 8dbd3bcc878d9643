namespace App.Map;

/// <summary>
/// What BaseMapBuilder returns (= 004 Basemap.RenderOptions): the PNG path (Name), its folder (Label),
/// width (LayerIndex) and height (ItemCount) in pixels, the GDAL geotransform (Coefficients), the raster
/// count (Flags) and the units per pixel (Scale).
/// </summary>
public sealed class ViewTransform
{
    public string Name = "";
    public string Label = "";
    public int LayerIndex;
    public int ItemCount;
    public double[] Coefficients = new double[6];
    public int Flags;
    public double Scale;
}
