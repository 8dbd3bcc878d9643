/*
 * Appends timestamped lines to a UTF-8 log file written without a BOM. The file's path is resolved
 * once and then reused: beside the assembly if that folder is writable, otherwise under
 * LocalApplicationData\RastrNet\logs. Messages containing any suppressed marker are dropped; the
 * match ignores case. Appends are serialized by a lock, and write failures are swallowed so a
 * logging call does not throw.
 */
using System;
using System.IO;
using System.Text;

namespace Basemap;

public static class RuntimeLog
{
    /// <summary>
    /// Resolved on first use by GetLogPath and kept for the process lifetime.
    /// </summary>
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
            // Assembly.Location is empty for assemblies loaded from bytes, in which case the
            // application base directory is used instead.
            dir = Path.GetDirectoryName(typeof(RuntimeLog).Assembly.Location);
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
            // Writing and then deleting a probe file tests write access. Any failure sends logging
            // to the per-user fallback folder.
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

    public static void WriteLine(string message)
    {
        if (IsSuppressed(message))
        {
            return;
        }

        // Uses local time and a bare "\n" line ending.
        Append($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}]  {message}\n");
    }

    public static void WriteSection(string title)
    {
        WriteLine("======== " + title + " ========");
    }

    public static void WriteException(string context, Exception ex)
    {
        if (ex == null)
        {
            WriteLine("EX " + context + ": (null)");
            return;
        }

        // Each line of an exception report passes the suppression filter on its own, so some of
        // its lines can be dropped while others are written.
        WriteLine($"EX {context}: {ex.GetType().FullName} — {ex.Message}");
        if (ex.InnerException != null)
        {
            WriteLine("  inner: " + ex.InnerException.Message);
        }
        WriteLine(ex.StackTrace ?? "");
    }

    private static bool IsSuppressed(string message)
    {
        // Null or empty messages are never suppressed and are written as a timestamp alone.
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
            // The lock serializes appends within this process only.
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
