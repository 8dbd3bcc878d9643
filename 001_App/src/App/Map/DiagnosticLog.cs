using System;
using System.IO;
using System.Text;

namespace App.Map;

/// <summary>
/// nanoCAD port of 004 Basemap.RuntimeLog: the plugin's runtime log RastrNet_Map_runtime.log.
/// </summary>
public static class DiagnosticLog
{
    private static string logPath;
    private static readonly object sync = new object();
    private static readonly Encoding encoding = new UTF8Encoding(false);
    private static readonly string[] suppressedMarkers = new string[] { "[LicenseGate]", "[IsCurrentKey]", "[SaveFile]", "[GetCoder]", "[HardwareId]", "[Simple3Des]", "[StringObf]", "gvky=", "hwid=" };

    public static string GetLogPath()
    {
        if (logPath != null)
        {
            return logPath;
        }

        string dir = null;
        try
        {
            dir = Path.GetDirectoryName(typeof(DiagnosticLog).Assembly.Location);
        }
        catch
        {
        }

        if (string.IsNullOrEmpty(dir))
        {
            dir = AppContext.BaseDirectory;
        }

        try
        {
            Directory.CreateDirectory(dir);
            string probe = Path.Combine(dir, ".rastrnet_map_wprobe");
            File.WriteAllText(probe, "x");
            File.Delete(probe);
        }
        catch
        {
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RastrNet", "logs");
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch
            {
            }
        }

        logPath = Path.Combine(dir ?? ".", "RastrNet_Map_runtime.log");
        return logPath;
    }

    public static void LogLine(string message)
    {
        if (IsSuppressed(message))
        {
            return;
        }

        Append($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}]  {message}\n");
    }

    public static void LogSection(string title)
    {
        LogLine("======== " + title + " ========");
    }

    public static void LogException(string context, Exception ex)
    {
        if (ex == null)
        {
            LogLine("EX " + context + ": (null)");
            return;
        }

        LogLine($"EX {context}: {ex.GetType().FullName} — {ex.Message}");
        if (ex.InnerException != null)
        {
            LogLine("  inner: " + ex.InnerException.Message);
        }
        LogLine(ex.StackTrace ?? "");
    }

    private static bool IsSuppressed(string message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return false;
        }

        foreach (string marker in suppressedMarkers)
        {
            if (message.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    private static void Append(string text)
    {
        try
        {
            lock (sync)
            {
                File.AppendAllText(GetLogPath(), text, encoding);
            }
        }
        catch
        {
        }
    }
}
