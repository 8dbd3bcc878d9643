/*
 * Two states where Disabled is zero, so an unset value reads as Disabled.
 */
namespace App;

public enum ToggleState
{
    Disabled,
    Enabled
}
