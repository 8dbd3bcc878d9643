using System;
using System.IO;
using System.Text;

namespace App.Map;

/// <summary>
/// Отказоустойчивая дозапись. Нужна, чтобы найти молчаливый крах процесса в
/// nanoCAD: файл пишется с flush(true) сразу, тогда как буферизованный лог
/// при сильном падении процесса сбрасывается не всегда и диагностику скрывает.
/// Пишет рядом со сборкой: RastrNet_crash.log.
/// </summary>
public static class CrashLogger
{
    private static readonly object syncRoot = new object();
    private static readonly string logPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(CrashLogger).Assembly.Location) ?? ".", "RastrNet_crash.log");

    /// <summary>Пишет строку в RastrNet_crash.log рядом со сборкой. Сброс на диск принудительный.</summary>
    public static void AppendLog(string line)
    {
        try
        {
            lock (syncRoot)
            {
                using FileStream fs = new FileStream(logPath, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite, 4096, System.IO.FileOptions.WriteThrough);// WriteThrough = запись сразу на диск
                byte[] bytes = Encoding.UTF8.GetBytes($"[{DateTime.Now:HH:mm:ss.fff}] {line}{Environment.NewLine}");
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(true);
            }
        }
        catch
        {
            // запись в файл может упасть, если процесс упал — не страшно
        }
    }
}
