/*
 * Asks the user for a rectangular window in two steps. The first is a point or, when a usable
 * preset is supplied, the Preset keyword, which returns the preset corners at once. The second
 * corner comes from a rubber-band drag with RectangleJig when the drag is enabled. Otherwise, or
 * after the drag fails, it comes from a plain GetCorner prompt. A static flag turns the drag off
 * for the rest of the process once it has thrown.
 */
using System;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.Geometry;

namespace Basemap;

public static class WindowPicker
{
    /// <summary>
    /// Set only when a drag throws and never cleared, so the fallback lasts for the process
    /// lifetime.
    /// </summary>
    private static bool jigDisabled;

    /// <summary>
    /// The drag is off when RASTRNET_JIG is exactly "0" or after a drag failure; an unset variable
    /// leaves it on.
    /// </summary>
    public static bool IsJigEnabled() => Environment.GetEnvironmentVariable("RASTRNET_JIG") != "0" && !jigDisabled;

    /// <summary>Выбор рамки курсором. Без переменных окружения: резиновая рамка через Drag в AutoCAD, при ошибке — фиксированные два клика.</summary>
    public static bool PickWindow(Editor editor, out Point3d firstCorner, out Point3d secondCorner) => PickWindow(editor, out firstCorner, out secondCorner, null);

    /// <summary>Выбор рамки курсором. При <paramref name="preset"/> длины ≥ 4 и ненулевой рамке на первом запросе доступно ключевое слово Preset — окно из пресета.</summary>
    public static bool PickWindow(Editor editor, out Point3d firstCorner, out Point3d secondCorner, double[] preset)
    {
        firstCorner = default;
        secondCorner = default;

        // A preset is read as x0, y0, x1, y1 and needs both spans above 1e-9, so a zero-width or
        // zero-height preset never offers the keyword.
        bool hasPreset = preset != null && preset.Length >= 4 && Math.Abs(preset[2] - preset[0]) > 1e-9 && Math.Abs(preset[3] - preset[1]) > 1e-9;

        var firstOptions = new PromptPointOptions(hasPreset
            ? "\nПервый угол окна (местная СК) или Preset — область из установок: "
            : "\nПервый угол окна (местная СК): ");
        if (hasPreset) firstOptions.Keywords.Add("Preset");
        var firstResult = editor.GetPoint(firstOptions);
        // Only Preset is registered, but any other keyword result is logged and treated as a
        // cancel.
        if (firstResult.Status == PromptStatus.Keyword)
        {
            if (string.Equals(firstResult.StringResult, "Preset", StringComparison.OrdinalIgnoreCase))
            {
                firstCorner = new Point3d(preset[0], preset[1], 0); secondCorner = new Point3d(preset[2], preset[3], 0);
                RuntimeLog.WriteLine("[Pick] preset accepted by keyword"); return true;
            }
            RuntimeLog.WriteLine("[Pick] p1 unknown keyword: " + firstResult.StringResult);
            return false;
        }
        if (firstResult.Status != PromptStatus.OK) { RuntimeLog.WriteLine("[Pick] p1 cancel"); return false; }
        firstCorner = firstResult.Value;

        if (IsJigEnabled())
        {
            RuntimeLog.WriteLine("[Pick] jig drag start");
            try
            {
                var jig = new RectangleJig(firstCorner);
                var dragResult = editor.Drag(jig);
                RuntimeLog.WriteLine("[Pick] jig drag end: " + dragResult.Status);

                if (dragResult.Status == PromptStatus.OK)
                {
                    secondCorner = jig.CurrentCorner();
                    return true;
                }
                // Statuses other than OK and Cancel fall through to the two-click prompt below.
                if (dragResult.Status == PromptStatus.Cancel)
                {
                    RuntimeLog.WriteLine("[Pick] jig cancel");
                    return false;
                }
            }
            catch (Exception ex)
            {
                jigDisabled = true; // Не пытаемся снова рисовать в этом сеансе, чтобы не прогнать капабилити и UI
                RuntimeLog.WriteLine("[Pick] jig EXCEPTION -> fallback до конца сессии: " + ex.Message);
                editor.WriteMessage("\n⚠ Резиновая рамка недоступна в этом сеансе — обычный выбор двумя точками.");
            }
        }
        // Used both when the drag is disabled and after a drag failure; the first corner anchors
        // the prompt's rectangle.
        var cornerResult = editor.GetCorner("\nПротивоположный угол: ", firstCorner);
        if (cornerResult.Status != PromptStatus.OK) { RuntimeLog.WriteLine("[Pick] p2 cancel"); return false; }
        secondCorner = cornerResult.Value;
        return true;
    }
}
