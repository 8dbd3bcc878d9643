/*
 * Integer constants naming five pick states, numbered from zero through four.
 */
namespace App.Map;

public static class PickModes
{
    public const int Idle = 0;
    public const int Ready = 1;
    public const int Dragging = 2;
    public const int Done = 3;
    public const int Failed = 4;
}
