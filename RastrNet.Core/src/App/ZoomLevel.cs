/*
 * Four levels ordered from Nearest, which is zero and the default, to Farthest.
 */
namespace App;

public enum ZoomLevel
{
    Nearest,
    Near,
    Far,
    Farthest
}
