/*
 * Enumerates three pick kinds, with default underlying values zero, one and two.
 */
namespace App.Map;

public enum PickKind
{
    Primary,
    Secondary,
    Tertiary
}
