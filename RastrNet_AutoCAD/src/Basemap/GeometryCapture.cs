/*
 * Collects 2D drawing primitives from the active AutoCAD document by briefly registering a
 * drawable overrule on every entity and forcing a regen, so that each entity drawn passes through
 * WorldDraw. WorldDraw drops repeats by ObjectId and resolves a colour and width, first from the
 * entity and then from the live sub-entity traits. It passes the entity to Emit, which turns
 * polylines, lines, circles, attributes, single-line text, multiline text and hatch polyline loops
 * into RasterOptions records when an anchor point lies inside the window. The output list is
 * shared between CollectPrimitives and the overrule. It is returned only after the overrule has
 * been removed and the global overruling flag restored. Logging goes through a settable static
 * sink and never throws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace Basemap
{
    /// <summary>
    /// Plain option holder with public fields and defaults. The colours are kept as separate byte
    /// channels rather than as one packed integer.
    /// </summary>
    public sealed class OverlaySettings
    {
        public bool DrawPolylines = true;
        public bool DrawHatches = true;
        public bool DrawText = true;
        public double LineWidthScale = 2;
        public int DrawMode = 1;
        public byte FillRed = 20, FillGreen = 20, FillBlue = 20;           // fill colour (дефолтно почти чёрный)
        public byte OutlineRed = 245, OutlineGreen = 245, OutlineBlue = 245;  // contour colour (дефолтно почти белый)
    }

    public static class GeometryCapture
    {
        /// <summary>
        /// One static delegate shared by every caller. While it is null, log messages are dropped.
        /// </summary>
        private static Action<string> _logSink;

        public static Action<string> GetLogSink()
        {
            return _logSink;
        }

        public static void SetLogSink(Action<string> sink)
        {
            _logSink = sink;
        }

        private static void Log(string s)
        {
            // Exceptions thrown by the sink are swallowed, so logging can never abort a capture or
            // a draw callback.
            try { GetLogSink()?.Invoke(s); } catch { }
        }

        /// <summary>
        /// Регистрирует DrawableOverrule на Entity, собирает примитивы в заданном окне
        /// (в координатах document world) и возвращает их.
        /// Overrule живёт ровно от вызова до возврата.
        /// </summary>
        public static List<RasterOptions> CollectPrimitives(double minX, double minY, double maxX, double maxY, double reserved)
        {
            // The overrule appends to this same list during the regen, and this instance is what
            // gets returned.
            var outList = new List<RasterOptions>();
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Without an active document the result is an empty list rather than null.
            if (doc == null) { Log("[AcGi] no document"); return outList; }
            var ed = doc.Editor;

            var ov = new GeometryOverrule(outList, minX, minY, maxX, maxY);
            var rxClass = Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(Autodesk.AutoCAD.DatabaseServices.Entity));
            // The current global overruling state is saved so the finally block can put it back,
            // whatever it was before the call.
            bool added = false, overruling = Autodesk.AutoCAD.Runtime.Overrule.Overruling;
            try
            {
                // Registers the overrule for Entity and therefore for all derived classes. The
                // false argument appends it instead of placing it at the head of the overrule
                // chain.
                Autodesk.AutoCAD.Runtime.Overrule.AddOverrule(rxClass, ov, false);
                // Set only after registration succeeds, so the finally block removes only an
                // overrule that was actually added.
                added = true;
                // The overrule's WorldDraw is invoked only while global overruling is on.
                Autodesk.AutoCAD.Runtime.Overrule.Overruling = true;
                // The regen is what drives WorldDraw for each entity, so collection finishes
                // inside this call. If the regen fails, whatever was gathered before the failure
                // is returned.
                try { ed.Regen(); } catch { }
            }
            catch (System.Exception ex) { Log("[AcGi] add/regen fail: " + ex.Message); }
            finally
            {
                if (added)
                {
                    // Removal must happen before returning, or later regens would keep appending
                    // to the list the caller now owns.
                    try { Autodesk.AutoCAD.Runtime.Overrule.RemoveOverrule(rxClass, ov); } catch { }
                }
                // The flag is restored to its saved value rather than forced off, so overrules
                // registered elsewhere keep working if overruling was already on.
                Autodesk.AutoCAD.Runtime.Overrule.Overruling = overruling;
            }
            // TraitCount counts entities whose sub-entity traits were readable, which can differ
            // from the number of primitives.
            Log($"[AcGi] traits={ov.TraitCount} prims={outList.Count}");
            return outList;
        }

        // -------------------------------------------------------------

        private sealed class GeometryOverrule : DrawableOverrule
        {
            /// <summary>
            /// The caller's list, held by reference; Emit appends to it directly.
            /// </summary>
            private readonly List<RasterOptions> _out;
            /// <summary>
            /// Capture window in world coordinates, tested with a one-unit margin by HitWindow.
            /// </summary>
            private readonly double _minX, _minY, _maxX, _maxY;
            /// <summary>
            /// Diagnostic counters. PrimitiveCount counts every hatch loop separately, so it can
            /// exceed the number of entities.
            /// </summary>
            public int TraitCount, PrimitiveCount, FailureCount;
            /// <summary>
            /// Because one instance serves exactly one capture, this set limits each ObjectId to a
            /// single emission per CollectPrimitives call.
            /// </summary>
            private HashSet<Autodesk.AutoCAD.DatabaseServices.ObjectId> _seen =
                new HashSet<Autodesk.AutoCAD.DatabaseServices.ObjectId>();

            public GeometryOverrule(List<RasterOptions> list, double minX, double minY, double maxX, double maxY)
            {
                _out = list; _minX = minX; _minY = minY; _maxX = maxX; _maxY = maxY;
            }

            /// <summary>
            /// Every path ends in the base drawing, so the capture regen still draws each entity; a
            /// failure of the capture itself is only logged.
            /// </summary>
            public override bool WorldDraw(Drawable drawable, WorldDraw drawableWorldDraw)
            {
                try
                {
                    // Non-entities, erased entities and raster images are passed to the base
                    // drawing without being captured.
                    var ent = drawable as Entity;
                    if (ent == null || ent.IsErased) return base.WorldDraw(drawable, drawableWorldDraw);
                    if (ent is RasterImage) return base.WorldDraw(drawable, drawableWorldDraw);
                    // Одна и та же сущность может отрисовываться несколько раз — дедуп по ObjectId.
                    if (!_seen.Add(ent.ObjectId)) return base.WorldDraw(drawable, drawableWorldDraw);

                    // Defaults taken from the entity, which the live traits below may replace.
                    int rgb = GetEntityColorRgb(ent);
                    byte alpha = 255;
                    float width = GetEntityWidthPx(ent);

                    try
                    {
                        // Each trait is read in its own try block, so a failing colour read does
                        // not prevent the width read.
                        var traits = drawableWorldDraw.SubEntityTraits;
                        try
                        {
                            // GetLiveColorRgb returns -1 for "no usable colour", so only values
                            // >= 0 replace the entity colour.
                            int trueRgb = GetLiveColorRgb(traits.TrueColor);
                            if (trueRgb >= 0) rgb = trueRgb;
                        }
                        catch { }
                        try
                        {
                            // Line weight is in hundredths of a millimetre, and non-positive
                            // values fall back to 0.30 mm. Worked values: 50 gives 0.5 mm × 4 =
                            // 2.0 px, a non-positive value gives 1.2 px, and 5 gives 0.2, which is
                            // clamped up to 0.6. When this read succeeds it always overwrites the
                            // entity width.
                            int lwHun = (int) traits.LineWeight;
                            double mmish = lwHun > 0 ? lwHun / 100.0 : 0.30;
                            width = (float)Math.Max(0.6, mmish * 4);
                        }
                        catch { }
                        // Counted only when the trait object itself was obtained.
                        TraitCount++;
                    }
                    catch { }

                    Emit(ent, rgb, alpha, width);
                }
                catch (System.Exception ex)
                {
                    // Only the first three failures are logged.
                    if (FailureCount++ < 3) Log("[AcGi] overrule fail: " + ex.Message);
                }
                return base.WorldDraw(drawable, drawableWorldDraw);
            }

            // -----------------------------------------------------------------
            private bool HitWindow(double x, double y)
                => x >= _minX - 1.0 && x <= _maxX + 1.0 && y >= _minY - 1.0 && y <= _maxY + 1.0;

            /// <summary>
            /// Types are tested in a fixed order and the first match returns, so each entity yields
            /// at most one primitive, or one per hatch loop. Any other entity type produces
            /// nothing. HitWindow widens the window by one unit on each side: with minX 0 and maxX
            /// 10, x = -1 and x = 11 both pass.
            /// </summary>
            private void Emit(Entity ent, int rgb, byte alpha, float width)
            {
                // Stays empty when the layer name cannot be read.
                string layer = "";
                try { layer = ent.Layer ?? ""; } catch { }

                if (ent is Polyline pl)
                {
                    // Coordinates are stored as flat x,y pairs. Only vertex positions are read, so
                    // bulged segments become straight chords between vertices.
                    var coords = new List<double>(pl.NumberOfVertices * 2);
                    bool anyIn = false;
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                    {
                        var p = pl.GetPoint2dAt(i);
                        coords.Add(p.X); coords.Add(p.Y);
                        if (HitWindow(p.X, p.Y)) anyIn = true;
                    }
                    // Requires at least two vertices (four numbers) and at least one vertex inside
                    // the window. A segment whose ends both lie outside the window is not kept
                    // even if it crosses it.
                    if (!anyIn || coords.Count < 4) return;
                    // Color is 0xRRGGBB, Opacity the alpha and LineWidth in px. Kind tags the
                    // primitive: Start for outlines, Middle for hatch loops, End for text.
                    _out.Add(new RasterOptions
                    {
                        Kind = PointMode.Start,
                        Coordinates = coords.ToArray(),
                        IsClosed = pl.Closed,
                        Color = rgb,
                        Opacity = alpha,
                        LineWidth = width,
                        LayerName = layer,
                    });
                    PrimitiveCount++;
                    return;
                }

                if (ent is Line line)
                {
                    // Kept when either endpoint is inside the window.
                    if (!HitWindow(line.StartPoint.X, line.StartPoint.Y) &&
                        !HitWindow(line.EndPoint.X, line.EndPoint.Y)) return;
                    _out.Add(new RasterOptions
                    {
                        Kind = PointMode.Start,
                        Coordinates = new[] { line.StartPoint.X, line.StartPoint.Y, line.EndPoint.X, line.EndPoint.Y },
                        Color = rgb, Opacity = alpha, LineWidth = width, LayerName = layer,
                    });
                    PrimitiveCount++;
                    return;
                }

                if (ent is Circle circ)
                {
                    // Only the centre is tested against the window; the radius is not considered.
                    if (!HitWindow(circ.Center.X, circ.Center.Y)) return;
                    // Аппроксимируем окружность в 64 сегментах, фиксированных.
                    var coords = new List<double>(130);
                    // Runs i from 0 to 64 inclusive, giving 65 points with the first and last
                    // equal (angles 0 and 2π). That is 130 doubles, matching the list capacity.
                    for (int i = 0; i <= 64; i++)
                    {
                        double a = 2 * Math.PI * i / 64;
                        coords.Add(circ.Center.X + circ.Radius * Math.Cos(a));
                        coords.Add(circ.Center.Y + circ.Radius * Math.Sin(a));
                    }
                    _out.Add(new RasterOptions
                    {
                        Kind = PointMode.Start,
                        Coordinates = coords.ToArray(),
                        IsClosed = true,
                        Color = rgb, Opacity = alpha, LineWidth = width, LayerName = layer,
                    });
                    PrimitiveCount++;
                    return;
                }

                // AttributeReference derives from DBText, so this branch must come before the
                // DBText one or attributes would lose IsAttribute.
                if (ent is AttributeReference ar)
                {
                    // Attributes are anchored at Position. A non-positive height is replaced by
                    // 1.0.
                    if (!HitWindow(ar.Position.X, ar.Position.Y)) return;
                    _out.Add(new RasterOptions
                    {
                        Kind = PointMode.End,
                        Text = ar.TextString ?? "",
                        IsAttribute = true,
                        OriginX = ar.Position.X, OriginY = ar.Position.Y,
                        TextHeight = ar.Height > 0 ? ar.Height : 1.0,
                        Rotation = ar.Rotation,
                        Color = rgb, Opacity = alpha, LayerName = layer,
                    });
                    PrimitiveCount++;
                    return;
                }

                if (ent is DBText dt)
                {
                    // Same handling as attributes, but without the IsAttribute flag.
                    if (!HitWindow(dt.Position.X, dt.Position.Y)) return;
                    _out.Add(new RasterOptions
                    {
                        Kind = PointMode.End,
                        Text = dt.TextString ?? "",
                        OriginX = dt.Position.X, OriginY = dt.Position.Y,
                        TextHeight = dt.Height > 0 ? dt.Height : 1.0,
                        Rotation = dt.Rotation,
                        Color = rgb, Opacity = alpha, LayerName = layer,
                    });
                    PrimitiveCount++;
                    return;
                }

                if (ent is MText mt)
                {
                    // Anchored at Location. The height read is guarded because it may throw.
                    if (!HitWindow(mt.Location.X, mt.Location.Y)) return;
                    double hMt = 0;
                    try { hMt = mt.TextHeight; } catch { }
                    // A non-positive height becomes 2.5 here, so the 1.0 fallback in the record
                    // below never applies.
                    if (hMt <= 0) hMt = 2.5;
                    // Only the \P and \p sequences are turned into newlines. Any other formatting
                    // codes in Contents remain in the text.
                    _out.Add(new RasterOptions
                    {
                        Kind = PointMode.End,
                        Text = (mt.Contents ?? "").Replace("\\P", "\n").Replace("\\p", "\n"),
                        OriginX = mt.Location.X, OriginY = mt.Location.Y,
                        TextHeight = hMt > 0 ? hMt : 1.0,
                        Rotation = mt.Rotation,
                        Color = rgb, Opacity = alpha, LayerName = layer,
                    });
                    PrimitiveCount++;
                    return;
                }

                if (ent is Hatch hatch)
                {
                    try
                    {
                        // Each qualifying loop becomes its own closed primitive. Loops that are
                        // not polylines are skipped, and any exception abandons the remaining
                        // loops of this hatch.
                        for (int loopIdx = 0; loopIdx < hatch.NumberOfLoops; loopIdx++)
                        {
                            var loop = hatch.GetLoopAt(loopIdx);
                            if (!loop.IsPolyline) continue;
                            var coords = new List<double>();
                            bool anyIn = false;
                            foreach (var raw in loop.Polyline)
                            {
                                double vx, vy;
                                // A vertex whose coordinates cannot be read is skipped; the rest
                                // of the loop is still kept.
                                if (!HatchVertexXY(raw, out vx, out vy)) continue;
                                coords.Add(vx); coords.Add(vy);
                                if (HitWindow(vx, vy)) anyIn = true;
                            }
                            // A loop needs at least three readable vertices (six numbers) and one
                            // vertex inside the window.
                            if (!anyIn || coords.Count < 6) continue;
                            _out.Add(new RasterOptions
                            {
                                Kind = PointMode.Middle,
                                Coordinates = coords.ToArray(),
                                IsClosed = true,
                                IsSelected = false,
                                Color = rgb, Opacity = alpha, LineWidth = width, LayerName = layer,
                            });
                            PrimitiveCount++;
                        }
                    }
                    catch { }
                    return;
                }
            }

            /// <summary>
            /// Извлекает (X,Y) из вершины hatch-контура через reflection
            /// (свойство Vertex с полями X/Y).
            /// </summary>
            private static bool HatchVertexXY(object raw, out double x, out double y)
            {
                // The outputs are zeroed first, so every false return leaves (0,0). The code reads
                // the public Vertex property and then X and Y on its value by reflection, and any
                // missing member or exception yields false.
                x = 0; y = 0;
                if (raw == null) return false;
                try
                {
                    var pp = raw.GetType().GetProperty("Vertex");
                    if (pp == null) return false;
                    var v = pp.GetValue(raw, null);
                    if (v == null) return false;
                    var tt = v.GetType();
                    var px = tt.GetProperty("X");
                    var py = tt.GetProperty("Y");
                    if (px == null || py == null) return false;
                    x = Convert.ToDouble(px.GetValue(v, null));
                    y = Convert.ToDouble(py.GetValue(v, null));
                    return true;
                }
                catch { return false; }
            }

            /// <summary>
            /// Резолвит реальный цвет entity. Стратегии:
            ///   1) Если ByLayer/ByBlock — открываем layer record в своей транзакции.
            ///   2) Иначе — entity.Color.ColorValue.
            /// </summary>
            private static int GetEntityColorRgb(Entity ent)
            {
                // Packs the colour as 0xRRGGBB; for example R 255, G 128, B 0 gives 0xFF8000. Any
                // failure returns white, 0xFFFFFF.
                try
                {
                    var col = ent.Color;

                    // Стратегия 1: ByLayer/ByBlock — открываем layer.
                    if (col.IsByLayer || col.IsByBlock)
                    {
                        try
                        {
                            // Opens a separate read-only transaction. ByBlock is resolved to the
                            // entity's layer colour as well, not to a containing block's colour.
                            var db = ent.Database;
                            if (db != null)
                            {
                                using (var tr = db.TransactionManager.StartTransaction())
                                {
                                    var lt = (LayerTable) tr.GetObject(db.LayerTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                                    // A null layer name is looked up as layer "0".
                                    string layerName = ent.Layer ?? "0";
                                    if (lt.Has(layerName))
                                    {
                                        var ltr = (Autodesk.AutoCAD.DatabaseServices.LayerTableRecord) tr.GetObject(lt[layerName], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                                        var lc = ltr.Color.ColorValue;
                                        tr.Commit();
                                        // The transaction is committed before the early return.
                                        return (lc.R << 16) | (lc.G << 8) | lc.B;
                                    }
                                    // A layer missing from the table falls through to the entity's
                                    // own ColorValue.
                                    tr.Commit();
                                }
                            }
                        }
                        catch { }
                    }

                    // Стратегия 2: прямой ColorValue (TrueColor или AutoCAD Color Index).
                    var c = col.ColorValue;
                    return (c.R << 16) | (c.G << 8) | c.B;
                }
                catch { return 0xFFFFFF; }
            }

            /// <summary>
            /// Same formula as the trait-based width. The 1.2 fallback equals the 0.30 mm default
            /// times 4.
            /// </summary>
            private static float GetEntityWidthPx(Entity ent)
            {
                try
                {
                    int lwHun = (int) ent.LineWeight;
                    double mmish = lwHun > 0 ? lwHun / 100.0 : 0.30;
                    return (float)Math.Max(0.6, mmish * 4);
                }
                catch { return 1.2f; }
            }

            /// <summary>
            /// Works by reflection on whatever object the traits return. A result of -1 means "keep
            /// the entity colour"; otherwise the value is packed 0xRRGGBB.
            /// </summary>
            private static int GetLiveColorRgb(object c)
            {
                if (c == null) return -1;
                var t = c.GetType();
                // ByLayer / ByBlock — не наш случай, фоллбэк на layer colour.
                foreach (var n in new[] { "IsByLayer", "IsByBlock" })
                {
                    // Only a readable bool property that is true leads to -1; if the property is
                    // missing or not a bool, checking continues.
                    var p = t.GetProperty(n);
                    if (p != null && p.PropertyType == typeof(bool))
                    {
                        try
                        {
                            var v = p.GetValue(c, null);
                            if (v is bool && (bool) v)
                                return -1; // ByLayer — пусть GetEntityColorRgb подставит цвет слоя.
                        }
                        catch { }
                    }
                }

                var rp = t.GetProperty("Red");
                var gp = t.GetProperty("Green");
                var bp = t.GetProperty("Blue");
                // Objects lacking any of the Red, Green or Blue properties cannot supply a colour.
                if (rp == null || gp == null || bp == null) return -1;

                try
                {
                    int r = Convert.ToInt32(rp.GetValue(c, null));
                    int g = Convert.ToInt32(gp.GetValue(c, null));
                    int b = Convert.ToInt32(bp.GetValue(c, null));
                    // AutoCAD live: Rgb(0;0;0) = «не задано» для подложки (например растровый DWG без
                    // персональных цветов). Реальная чёрная кисть почти невидима на светлой подложке,
                    // поэтому для такого «пустого» случая используем цвет слоя.
                    if (r == 0 && g == 0 && b == 0)
                    {
                        // Pure black is accepted only when an IsByColor property exists and reads
                        // true. For example, (0,0,0) with IsByColor false returns -1, so the
                        // colour from GetEntityColorRgb stays.
                        var isByColor = t.GetProperty("IsByColor");
                        if (isByColor == null) return -1;
                        try
                        {
                            var v = isByColor.GetValue(c, null);
                            bool isByColorBool = false;
                            if (v is bool) isByColorBool = (bool) v;
                            if (!isByColorBool) return -1;
                        }
                        catch { return -1; }
                    }
                    return (r << 16) | (g << 8) | b;
                }
                catch { return -1; }
            }
        }
    }
}
