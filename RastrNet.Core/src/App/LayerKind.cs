/*
 * Five kinds numbered zero to four, with Start as the default and End last.
 */
namespace App;

public enum LayerKind
{
    Start,
    Middle,
    Pause,
    Resume,
    End
}
