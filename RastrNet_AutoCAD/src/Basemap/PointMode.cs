namespace Basemap;

/// <summary>
/// Kind of a captured primitive: Start — outline, Middle — hatch loop, End — text.
/// </summary>
public enum PointMode
{
    Start,
    Middle,
    End
}
