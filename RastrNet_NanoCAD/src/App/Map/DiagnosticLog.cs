namespace App.Map;

/// <summary>
/// The nanoCAD plugin's name for its runtime log: Basemap.RuntimeLog, compiled into this plugin too.
/// </summary>
public static class DiagnosticLog
{
    public static string GetLogPath() => Basemap.RuntimeLog.GetLogPath();

    public static void LogLine(string message) => Basemap.RuntimeLog.WriteLine(message);

    public static void LogSection(string title) => Basemap.RuntimeLog.WriteSection(title);

    public static void LogException(string context, System.Exception ex) => Basemap.RuntimeLog.WriteException(context, ex);
}
