/*
 * Five named states numbered zero to four in declared order; Idle, being zero, is the default
 * value.
 */
namespace App;

public enum DrawMode
{
    Idle,
    Busy,
    Paused,
    Resumed,
    Stopped
}
