/*
 * Four levels from Off, which is zero and the default, up to High.
 */
namespace App;

public enum ExportFormat
{
    Off,
    Low,
    Medium,
    High
}
