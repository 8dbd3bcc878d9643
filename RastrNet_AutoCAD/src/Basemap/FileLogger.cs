using System;
using System.IO;
using System.Text;

namespace Basemap;

/// <summary>
/// Сверхнадёжный логгер: каждую запись открывает файл, дописывает, закрывает (WriteThrough —
/// данные уходят на диск сразу).
/// Нужен, когда процесс может аварийно завершиться и обычный лог не отражает последние секунды его жизни.
/// </summary>
public static class FileLogger
{
    private static readonly object _sync = new();
    private static readonly string _path = Path.Combine(
        Path.GetDirectoryName(typeof(FileLogger).Assembly.Location) ?? ".",
        "RastrNet_crash.log");

    /// <summary>Дописать строку. Файл — рядом со сборкой, не привязан к профилю.</summary>
    public static void AppendLine(string line)
    {
        try
        {
            lock (_sync)
            {
                using var fs = new FileStream(_path, FileMode.Append, FileAccess.Write,
                                              FileShare.ReadWrite, 4096, FileOptions.WriteThrough);
                var data = Encoding.UTF8.GetBytes($"[{DateTime.Now:HH:mm:ss.fff}] {line}{Environment.NewLine}");
                fs.Write(data, 0, data.Length);
                fs.Flush(true);
            }
        }
        catch { }
    }
}
