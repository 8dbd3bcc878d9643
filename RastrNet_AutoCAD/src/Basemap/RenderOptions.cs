namespace Basemap;

public sealed class RenderOptions
{
    public int Left;
    public int Top;
    public int Depth;
    public double Scale;
    public string Title = "";
    public string Caption = "";
    /// <summary>
    /// Six zeroed elements, so a new instance never has a null Transform.
    /// </summary>
    public double[] Transform = new double[6];
}
