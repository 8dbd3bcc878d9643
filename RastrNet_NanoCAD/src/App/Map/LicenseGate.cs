/*
 * Decides whether a licensed command may run by combining three things: a check that the key file
 * exists under roaming application data, a cached positive result that stays valid for thirty
 * minutes, and a full registration check through DialogFactory. A denial is stored too, but only a
 * positive result short-circuits. So every call after a denial runs the full check again, prints a
 * message to the active editor and increments the counter that DescribeState reports. ResetCache
 * forces the next call to check again.
 */
using System;
using System.IO;
using System.Text;

namespace App.Map;

/// <summary>
/// nanoCAD port of 004 Basemap.LicenseGate2: the licence gate every licensed command passes.
/// </summary>
public static class LicenseGate
{
    private const string KeyFileName = "RegistrationKey.KadRegKey";

    private static bool? cachedResult;
    private static bool checking;
    private static int denyCount;
    private static DateTime cachedAt = DateTime.MinValue;
    private static readonly TimeSpan cacheLifetime = TimeSpan.FromMinutes(30d);

    private static string GetAppFolderName()
    {
        // The folder differs by host mode, so the key path depends on SessionState.AutoCadMode at
        // the time of the call.
        return SessionState.AutoCadMode ? "Rastr_net_Acad" : "Rastr_net_Nano";
    }

    public static string KeyFilePath()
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
        sb.Append(" age=").Append((DateTime.UtcNow - cachedAt).TotalSeconds.ToString("F0")).Append("s");
        sb.Append(" deny=").Append(denyCount);
        sb.Append(" | RELEASE-сборка (обходов нет)");
        return sb.ToString();
    }

    public static bool IsLicensed()
    {
        try
        {
            // A missing key file clears a cached success at once, so a deleted key takes effect
            // before the thirty-minute lifetime runs out.
            if (!File.Exists(KeyFilePath()))
            {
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

        if (cachedResult.GetValueOrDefault() && DateTime.UtcNow - cachedAt < cacheLifetime)
        {
            return true;
        }

        // A call made while a check is already in progress is refused instead of starting a second
        // check; the flag is cleared in finally.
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
                // The host mode is applied before the registration query, and an exception from
                // either call is treated as a denial.
                DialogFactory.ApplyAutoCadMode();
                licensed = DialogFactory.IsRegistered();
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

            denyCount++;
            NotifyDenied();
            Log($"DENY #{denyCount}");
            return false;
        }
        finally
        {
            checking = false;
        }
    }

    private static void NotifyDenied()
    {
        try
        {
            HostMgd.EditorInput.Editor editor = HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Editor;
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
            DiagnosticLog.LogLine("[LicenseGate] " + message);
        }
        catch
        {
        }
    }
}
