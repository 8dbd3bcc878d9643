/*
 * Decides whether the plugin is licensed by delegating the real check to
 * LicenseGate.ApplyAutoCadFlag and LicenseGate.HasValidKey, and caches only a positive answer for
 * 30 minutes. All state is static and shared between calls: the cached result and its time, a
 * denial counter and a re-entry guard. Every call first checks that the key file exists, so
 * deleting the file revokes a cached approval at once. Denials are announced on the AutoCAD
 * command line. Log prefixes each message with a marker that RuntimeLog drops, so none of these
 * lines reach the log file.
 */
using System;
using System.IO;
using System.Text;

namespace Basemap;

public static class LicenseGate2
{
    private const string KeyFileName = "RegistrationKey.KadRegKey";

    private static bool? cachedResult;
    /// <summary>
    /// Re-entry guard: a nested IsLicensed call made while a check is running returns false instead
    /// of starting a second check.
    /// </summary>
    private static bool checking;
    private static int denyCount;
    private static DateTime cachedAt = DateTime.MinValue;
    private static readonly TimeSpan cacheLifetime = TimeSpan.FromMinutes(30d);

    private static string GetAppFolderName()
    {
        return "Rastr_net_Acad";
    }

    public static string GetKeyFilePath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), GetAppFolderName(), KeyFileName);
    }

    public static void ResetCache()
    {
        cachedResult = null;
        cachedAt = DateTime.MinValue;
        Log("cache reset");
    }

    public static string DescribeState()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("cache=").Append(cachedResult.HasValue ? cachedResult.Value.ToString() : "null");
        // Before the first check cachedAt is DateTime.MinValue, so the reported age is a very
        // large number of seconds.
        sb.Append(" age=").Append((DateTime.UtcNow - cachedAt).TotalSeconds.ToString("F0")).Append("s");
        sb.Append(" deny=").Append(denyCount);
        sb.Append(" | RELEASE-сборка (обходов нет)");
        return sb.ToString();
    }

    public static bool IsLicensed()
    {
        try
        {
            // The exists test runs on every call, before the cache test, so a missing file forces
            // a full check even within the 30 minutes. Exceptions here are swallowed and the call
            // goes on as normal.
            if (!File.Exists(GetKeyFilePath()))
            {
                // GetValueOrDefault treats a null cache as false, so this logs only when a cached
                // approval is being withdrawn.
                if (cachedResult.GetValueOrDefault())
                {
                    Log("key file gone → cache invalidated");
                }
                cachedResult = false;
                cachedAt = DateTime.UtcNow;
            }
        }
        catch
        {
        }

        // Only a true result is served from the cache. For example, approval cached at 10:00 UTC
        // is reused until 10:30, while a cached false always leads to a fresh check.
        if (cachedResult.GetValueOrDefault() && DateTime.UtcNow - cachedAt < cacheLifetime)
        {
            return true;
        }

        if (checking)
        {
            return false;
        }

        checking = true;
        try
        {
            bool licensed;
            try
            {
                // Any exception from either call counts as a denial, and that denial is cached and
                // counted like any other.
                LicenseGate.ApplyAutoCadFlag();
                licensed = LicenseGate.HasValidKey();
            }
            catch (Exception ex)
            {
                Log("ChakChak EXCEPTION → deny: " + ex.Message);
                licensed = false;
            }

            cachedResult = licensed;
            cachedAt = DateTime.UtcNow;
            if (licensed)
            {
                Log("OK (licensed)");
                return true;
            }

            // Every denied full check increments the counter and shows the message again, because
            // a false result is never served from the cache.
            denyCount++;
            NotifyDenied();
            Log($"DENY #{denyCount}");
            return false;
        }
        finally
        {
            // Clears the guard on every exit path, so a failed check does not leave later calls
            // stuck returning false.
            checking = false;
        }
    }

    private static void NotifyDenied()
    {
        try
        {
            // With no active document the denial is only logged, and any AutoCAD exception is
            // ignored.
            Autodesk.AutoCAD.EditorInput.Editor editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            if (editor != null)
            {
                editor.WriteMessage("\n⛔ Плагин не зарегистрирован — команда не выполнена. Регистрация: Rstr_License");
            }
        }
        catch
        {
        }
    }

    private static void Log(string message)
    {
        try
        {
            RuntimeLog.WriteLine("[LicenseGate] " + message);
        }
        catch
        {
        }
    }
}
