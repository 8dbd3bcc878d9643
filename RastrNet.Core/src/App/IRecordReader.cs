/*
 * Reads a list of names, names for an optional key, a title, and records. Records come either one
 * after another or by a box given as minimum and maximum X and Y. The sequential form may return
 * null values and name, while the box form declares both non-null.
 */
using System.Collections.Generic;

namespace App;

public interface IRecordReader
{
    IReadOnlyList<string> ReadNames();
    IEnumerable<string> ReadNamesFor(string? key);
    string ReadTitle();
    bool TryReadRecord(out int index, out int count, out double[]? values, out string? name);
    bool TryReadRecordAt(double minX, double minY, double maxX, double maxY, out int index, out int count, out double[] values, out string name);
}
