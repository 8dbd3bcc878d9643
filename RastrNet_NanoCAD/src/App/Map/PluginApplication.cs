/*
 * Acts as the host's extension entry point. On load it installs the plugin, checks licensing and
 * turns off AutoCAD mode for the session and dialogs. It then routes the loggers of several
 * components to the diagnostic log and announces itself on the command line. A ping command writes
 * a confirmation to the active document's editor.
 */
using System.Runtime.Loader;
using HostMgd.ApplicationServices;
using HostMgd.EditorInput;
using Teigha.Geometry;
using Teigha.Runtime;
using HostApp = HostMgd.ApplicationServices.Application;

namespace App.Map;

public partial class PluginApplication : IExtensionApplication
{
    public void Initialize()
    {
        RastrNet.PluginInitializer.Install();
        LicenseBootstrap.Ensure("PluginApplication.Initialize");
        SessionState.AutoCadMode = false;
        DialogFactory.ApplyAutoCadMode();
        GeometryCapture.Logger = DiagnosticLog.LogLine;
        DrawableProbe.ProbeLogger = DiagnosticLog.LogLine;
        MapOverlayRenderer.Logger = DiagnosticLog.LogLine;
        TextEntityFinder.SetLogger(DiagnosticLog.LogLine);
        LayerVisibility.SetProbeLogger(DiagnosticLog.LogLine);
        WriteEditorMessage("\n✅ Rstr: плагин загружен | Host=nanoCAD\n");
    }

    public void Terminate() { }

    [CommandMethod("Rstr_Map_Ping")]
    public void PingMap()
    {
        // Writes nothing when no document is active.
        HostApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n✅ Rstr_Map_Ping OK | Host=nanoCAD\n");
    }

    /// <summary>
    /// Any exception from the editor is swallowed, so a failed message cannot break loading.
    /// </summary>
    static void WriteEditorMessage(string message) { try { HostApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(message); } catch { } }
}
