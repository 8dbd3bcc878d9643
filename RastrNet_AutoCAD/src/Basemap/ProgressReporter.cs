/*
 * Writes a percentage and a message to the AutoCAD command line, prefixed with a carriage return.
 * It skips the write when both the percent and the message match the previous call.
 */
namespace Basemap;

public static class ProgressReporter
{
    private static int lastPercent = -1;
    private static string lastMessage = "";

    public static void Report(int done, int total, string message)
    {
        // Prevents division by zero; for example, done=3 and total=0 reports 300%.
        if (total <= 0)
        {
            total = 1;
        }

        // The cast truncates: 2 of 3 gives 66.
        int percent = (int)(100d * done / total);
        if (percent == lastPercent && message == lastMessage)
        {
            return;
        }

        lastPercent = percent;
        lastMessage = message;
        try
        {
            Autodesk.AutoCAD.EditorInput.Editor editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            if (editor != null)
            {
                editor.WriteMessage($"\r[{percent:D3}%] {message}");
            }
        }
        catch
        {
        }
    }

    public static void Reset()
    {
        // Only the percent is cleared; since -1 cannot come from non-negative input, the next
        // report is always written.
        lastPercent = -1;
    }
}
