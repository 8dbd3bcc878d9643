/*
 * Enumerates four settings modes, with default underlying values zero through three.
 */
namespace App.Map;

public enum SettingsMode
{
    One,
    Two,
    Three,
    Four
}
