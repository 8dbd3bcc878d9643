/*
 * Draws a rubber-band rectangle while the editor drags. Sampler records the cursor as the opposite
 * corner. WorldDraw builds a temporary closed polyline from the fixed start corner to that point
 * on each redraw. CurrentCorner gives the last accepted point after the drag ends.
 */
using System;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;

namespace Basemap;

public class RectangleJig : DrawJig
{
    private readonly Point3d startPoint;
    private Point3d currentPoint;

    public Point3d CurrentCorner() => currentPoint;

    public RectangleJig(Point3d start) { startPoint = start; currentPoint = start; }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var pointResult = prompts.AcquirePoint("\nПротивоположный угол (рамка): ");
        if (pointResult.Status != PromptStatus.OK) return SamplerStatus.Cancel;
        // Returning NoChange for an unmoved cursor spares a redraw of the same rectangle.
        if (pointResult.Value.IsEqualTo(currentPoint)) return SamplerStatus.NoChange;
        currentPoint = pointResult.Value;
        return SamplerStatus.OK;
    }

    protected override bool WorldDraw(WorldDraw draw)
    {
        try
        {
            // The polyline is never added to a database; it exists only for this frame and is
            // disposed after drawing.
            using var rect = new Autodesk.AutoCAD.DatabaseServices.Polyline();
            rect.AddVertexAt(0, new Point2d(startPoint.X, startPoint.Y), 0, 0, 0);
            rect.AddVertexAt(1, new Point2d(currentPoint.X, startPoint.Y), 0, 0, 0);
            rect.AddVertexAt(2, new Point2d(currentPoint.X, currentPoint.Y), 0, 0, 0);
            rect.AddVertexAt(3, new Point2d(startPoint.X, currentPoint.Y), 0, 0, 0);
            rect.Closed = true;
            draw.Geometry.Draw(rect);
        }
        catch (Exception ex)
        {
            // Errors are logged rather than thrown, so a failed frame does not abort the drag.
            RuntimeLog.WriteLine("[Pick] WorldDraw fail: " + ex.Message);
        }
        return true;
    }
}
