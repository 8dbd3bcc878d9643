/*
 * Three kinds where Default is zero, so an unset value reads as Default.
 */
namespace App;

public enum ViewKind
{
    Default,
    Fallback,
    Extended
}
