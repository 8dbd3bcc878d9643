/*
 * Four levels in rising order, with None as zero and therefore the default.
 */
namespace App;

public enum SortOrder
{
    None,
    Basic,
    Standard,
    Advanced
}
