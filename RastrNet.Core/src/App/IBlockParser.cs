/*
 * Decodes one char into bytes plus a width and a height, reporting success as a bool; cell width
 * and height are reported by two separate methods.
 */
namespace App;

public interface IBlockParser
{
    bool TryDecode(char symbol, out byte[] data, out int width, out int height);
    int CellWidth();
    int CellHeight();
}
