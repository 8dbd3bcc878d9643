/*
 * Collects vector and text primitives from the active drawing inside a rectangle by hooking the
 * host's draw pipeline. CapturePrimitives registers a private DrawableOverrule on every Entity and
 * forces a regen, so the host calls WorldDraw for each entity it draws. It then unregisters the
 * overrule and restores the global overruling flag. During that regen, WorldDraw resolves color
 * and line width from the entity and its draw traits and hands the entity to AddEntityPrim.
 * AddEntityPrim turns polylines, lines, circles, texts, attributes and hatch polyline loops into
 * RasterOptions appended to the caller's list, capturing each ObjectId at most once per call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.GraphicsInterface;
using Teigha.GraphicsSystem;
using Teigha.Runtime;
using HostApp = HostMgd.ApplicationServices.Application;

namespace App.Map
{
    /// <summary>
    /// Сбор растровой графики нCAD через AcGi Overrule.
    /// </summary>
    public static class GeometryCapture
    {
        private static Action<string> log;
        public static Action<string> Logger { get { return log; } set { log = value; } }

        /// <summary>
        /// Shared with the nested overrule. Logger exceptions are swallowed so they never break a
        /// regen.
        /// </summary>
        private static void Log(string s) { try { if (log != null) log(s); } catch { } }

        /// <summary>
        /// Returns an empty list when no document is active. Otherwise it returns whatever the
        /// overrule appended before any failure, since primitives are added during the regen
        /// itself.
        /// </summary>
        public static List<RasterOptions> CapturePrimitives(double x0, double y0, double x1, double y1)
        {
            var result = new List<RasterOptions>();
            var doc = HostApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { Log("[AcGi] no document"); return result; }
            var ed = doc.Editor;

            // A fresh overrule per call, so its seen set and counters start empty.
            var ov = new GeometryOverrule(result, x0, y0, x1, y1);
            var cls = RXObject.GetClass(typeof(Entity));
            // Saves the previous global Overruling state so the finally block can restore it
            // instead of leaving overruling switched on for the whole host.
            bool added = false, overruling = Overrule.Overruling;
            try
            {
                Overrule.AddOverrule(cls, ov, false);
                added = true;
                Overrule.Overruling = true;
                // The regen is what drives capture: without it WorldDraw is never called and the
                // list stays empty. Regen errors are ignored so the overrule still gets removed.
                try { ed.Regen(); } catch { }
            }
            catch (System.Exception ex) { Log("[AcGi] add/regen fail: " + ex.Message); }
            finally { if (added) { try { Overrule.RemoveOverrule(cls, ov); } catch { } } Overrule.Overruling = overruling; }

            // TraitCount is the number of entities whose draw traits were read, and prims is the
            // number of primitives gathered.
            Log("[AcGi] traits=" + ov.TraitCount + " prims=" + result.Count);
            return result;
        }

        private sealed class GeometryOverrule : DrawableOverrule
        {
            /// <summary>
            /// The caller's list. Primitives are appended to it directly rather than returned
            /// separately.
            /// </summary>
            private readonly List<RasterOptions> result;
            private readonly double rx0, ry0, rx1, ry1;
            /// <summary>
            /// ObjectIds already handled in this capture, so an entity drawn more than once during
            /// the regen yields only one set of primitives.
            /// </summary>
            private readonly HashSet<ObjectId> seen = new HashSet<ObjectId>();
            /// <summary>
            /// Counts entities whose SubEntityTraits object could be read.
            /// </summary>
            public int TraitCount = 0;
            /// <summary>
            /// Bumped for each added primitive and for each logged failure. Failures are logged
            /// only while it is below 3, so once three primitives have been captured, no further
            /// failures are logged.
            /// </summary>
            public int LoggedCount = 0;

            public GeometryOverrule(List<RasterOptions> res, double x0, double y0, double x1, double y1)
            {
                result = res; rx0 = x0; ry0 = y0; rx1 = x1; ry1 = y1;
            }

            /// <summary>
            /// Every path ends in the base drawing, so the capture regen still draws each entity.
            /// </summary>
            public override bool WorldDraw(Drawable d, WorldDraw wd)
            {
                try
                {
                    Entity ent = d as Entity;
                    // Non-entities and erased entities are drawn normally but are not captured.
                    if (ent == null || ent.IsErased) return base.WorldDraw(d, wd);
                    if (ent is RasterImage) return base.WorldDraw(d, wd); // RASTERIMAGE не собираем
                    // Add returns false for an ObjectId already seen, which skips capture on the
                    // second and later draws.
                    if (!seen.Add(ent.ObjectId)) return base.WorldDraw(d, wd);

                    // The entity-derived color and width act as defaults that the trait values
                    // below may replace.
                    int rgb = EntityColorRgb(ent);
                    byte alpha = 255;
                    float lw = EntityLineWeight(ent);
                    try
                    {
                        SubEntityTraits trobj = wd.SubEntityTraits;
                        try
                        {
                            // A result of -1 means the traits carry no usable explicit color, so
                            // the entity color is kept.
                            int trc = GetIntColorReflective(trobj.TrueColor);
                            if (trc >= 0) rgb = trc;
                        }
                        catch { }
                        try
                        {
                            int lwEnum = (int)trobj.LineWeight;
                            // Same mapping as EntityLineWeight. A weight value of 50 gives 0.5 * 4
                            // = 2.0. A non-positive value falls back to 0.3 and gives 1.2. Any
                            // value under 15 is lifted to 0.6.
                            double mult = lwEnum > 0 ? lwEnum / 100.0 : 0.3;
                            lw = (float)Math.Max(0.6, mult * 4.0);
                        }
                        catch { }
                        // Reached only if the traits object itself was obtained. Color or weight
                        // failures above are absorbed by their own catches.
                        TraitCount++;
                    }
                    catch { }

                    // Runs even when the traits could not be read, using the entity defaults.
                    AddEntityPrim(ent, rgb, alpha, lw);
                }
                catch (System.Exception ex) { if (LoggedCount++ < 3) GeometryCapture.Log("[AcGi] overrule fail: " + ex.Message); }
                return base.WorldDraw(d, wd);
            }

            private bool Inside(double x, double y)
            {
                // Allows a one-unit margin on every side. With bounds 0..100, a point at x = -0.5
                // counts as inside, but one at x = -1.5 does not.
                return x >= rx0 - 1 && x <= rx1 + 1 && y >= ry0 - 1 && y <= ry1 + 1;
            }

            private void AddEntityPrim(Entity entity, int rgb, byte alpha, float lw)
            {
                string layer = "";
                try { layer = entity.Layer ?? ""; } catch { }

                // Only vertices are read, not bulges, so arc segments become straight chords.
                if (entity is Teigha.DatabaseServices.Polyline pl)
                {
                    // The polyline is dropped if it has fewer than two vertices (under four
                    // coordinates) or no vertex inside the bounds. One inside vertex keeps the
                    // whole shape, including coordinates outside the bounds.
                    var pts = new List<double>(pl.NumberOfVertices * 2);
                    bool any = false;
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                    {
                        Point2d p = pl.GetPoint2dAt(i);
                        pts.Add(p.X); pts.Add(p.Y);
                        if (Inside(p.X, p.Y)) any = true;
                    }
                    if (!any || pts.Count < 4) return;
                    result.Add(new RasterOptions
                    {
                        Kind = PickKind.Primary,
                        Coordinates = pts.ToArray(),
                        IsClosed = pl.Closed,
                        Color = rgb,
                        Opacity = alpha,
                        LineWidth = lw,
                        LayerName = layer
                    });
                    LoggedCount++;
                }
                else if (entity is Line ln)
                {
                    // Kept when either endpoint is inside. A line with both endpoints outside is
                    // dropped even if it crosses the area.
                    if (!Inside(ln.StartPoint.X, ln.StartPoint.Y) && !Inside(ln.EndPoint.X, ln.EndPoint.Y)) return;
                    result.Add(new RasterOptions
                    {
                        Kind = PickKind.Primary,
                        Coordinates = new[] { ln.StartPoint.X, ln.StartPoint.Y, ln.EndPoint.X, ln.EndPoint.Y },
                        IsClosed = false,
                        Color = rgb,
                        Opacity = alpha,
                        LineWidth = lw,
                        LayerName = layer
                    });
                    LoggedCount++;
                }
                else if (entity is Circle ci)
                {
                    // Only the center is tested, so a circle centered outside is skipped even if
                    // its rim passes through the area.
                    if (!Inside(ci.Center.X, ci.Center.Y)) return;
                    var pts = new List<double>(130);
                    int segs = 64;
                    // i runs from 0 to 64 inclusive, giving 65 points (130 doubles), with the last
                    // point equal to the first.
                    for (int i = 0; i <= segs; i++)
                    {
                        double ang = 2 * Math.PI * i / segs;
                        pts.Add(ci.Center.X + ci.Radius * Math.Cos(ang));
                        pts.Add(ci.Center.Y + ci.Radius * Math.Sin(ang));
                    }
                    result.Add(new RasterOptions
                    {
                        Kind = PickKind.Primary,
                        Coordinates = pts.ToArray(),
                        IsClosed = true,
                        Color = rgb,
                        Opacity = alpha,
                        LineWidth = lw,
                        LayerName = layer
                    });
                    LoggedCount++;
                }
                else if (entity is AttributeReference ar)
                {
                    if (!Inside(ar.Position.X, ar.Position.Y)) return;
                    // TextHeight is 1.0 when the height is not positive. Only attributes set
                    // IsAttribute.
                    result.Add(new RasterOptions
                    {
                        Kind = PickKind.Tertiary,
                        Text = ar.TextString ?? "",
                        IsAttribute = true,
                        OriginX = ar.Position.X, OriginY = ar.Position.Y,
                        TextHeight = ar.Height > 0 ? ar.Height : 1.0,
                        Rotation = ar.Rotation,
                        Color = rgb, Opacity = alpha, LayerName = layer
                    });
                    LoggedCount++;
                }
                else if (entity is DBText dt)
                {
                    if (!Inside(dt.Position.X, dt.Position.Y)) return;
                    result.Add(new RasterOptions
                    {
                        Kind = PickKind.Tertiary,
                        Text = dt.TextString ?? "",
                        OriginX = dt.Position.X, OriginY = dt.Position.Y,
                        TextHeight = dt.Height > 0 ? dt.Height : 1.0,
                        Rotation = dt.Rotation,
                        Color = rgb, Opacity = alpha, LayerName = layer
                    });
                    LoggedCount++;
                }
                else if (entity is MText mt)
                {
                    if (!Inside(mt.Location.X, mt.Location.Y)) return;
                    // Height falls back to 2.5 when it is unreadable or not positive, so TextHeight
                    // is always positive.
                    double h = 0; try { h = mt.TextHeight; } catch { }
                    if (h <= 0) h = 2.5;
                    result.Add(new RasterOptions
                    {
                        Kind = PickKind.Tertiary,
                        Text = (mt.Contents ?? "").Replace("\\P", "\n").Replace("\\p", "\n"),
                        OriginX = mt.Location.X, OriginY = mt.Location.Y,
                        TextHeight = h > 0 ? h : 1.0,
                        Rotation = mt.Rotation,
                        Color = rgb, Opacity = alpha, LayerName = layer
                    });
                    LoggedCount++;
                }
                else if (entity is Hatch ht)
                {
                    try
                    {
                        // The try wraps the whole loop, so an exception on one loop abandons the
                        // remaining loops of this hatch. Only polyline loops are read, and other
                        // loops are skipped.
                        for (int li = 0; li < ht.NumberOfLoops; li++)
                        {
                            HatchLoop loop = ht.GetLoopAt(li);
                            if (loop.IsPolyline)
                            {
                                var pts = new List<double>();
                                bool any = false;
                                foreach (object vo in loop.Polyline)
                                {
                                    double vx, vy;
                                    if (TryGetVertexXY(vo, out vx, out vy))
                                    {
                                        pts.Add(vx); pts.Add(vy);
                                        if (Inside(vx, vy)) any = true;
                                    }
                                }
                                // A loop needs at least three vertices (six doubles) and one
                                // inside vertex to form a closed fill area.
                                if (any && pts.Count >= 6)
                                {
                                    result.Add(new RasterOptions
                                    {
                                        Kind = PickKind.Secondary,
                                        Coordinates = pts.ToArray(),
                                        IsClosed = true,
                                        IsSelected = false,
                                        Color = rgb,
                                        Opacity = alpha,
                                        LineWidth = lw,
                                        LayerName = layer
                                    });
                                    LoggedCount++;
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            /// <summary>Извлечение координат вершины LWPOLYLINE через рефлексию.</summary>
            private static bool TryGetVertexXY(object vo, out double x, out double y)
            {
                // Outputs are zeroed first, so callers get 0,0 whenever false is returned.
                x = y = 0;
                if (vo == null) return false;
                try
                {
                    var t = vo.GetType();
                    // Each item must expose a Vertex property whose value has X and Y. If any
                    // piece is missing, false is returned and that vertex is left out of the loop.
                    var p = t.GetProperty("Vertex");
                    if (p == null) return false;
                    object v = p.GetValue(vo, null);
                    if (v == null) return false;
                    var vt = v.GetType();
                    var px = vt.GetProperty("X");
                    var py = vt.GetProperty("Y");
                    if (px == null || py == null) return false;
                    x = Convert.ToDouble(px.GetValue(v, null));
                    y = Convert.ToDouble(py.GetValue(v, null));
                    return true;
                }
                catch { return false; }
            }

            /// <summary>
            /// Цвет сущности. Для сущностей «ПоСлою»/«ПоБлоку» берём RGB у слоя из LayerTable.
            /// </summary>
            private static int EntityColorRgb(Entity ent)
            {
                try
                {
                    var clr = ent.Color;
                    // ByBlock is also resolved through the entity's own layer here, not through an
                    // owning block reference.
                    if (clr.IsByLayer || clr.IsByBlock)
                    {
                        try
                        {
                            var db = ent.Database;
                            if (db != null)
                            {
                                using (var tr = db.TransactionManager.StartTransaction())
                                {
                                    // Uses a short read-only transaction of its own, committed on
                                    // both the found and not-found paths.
                                    var ltab = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                                    // A null layer name is looked up as layer 0.
                                    string lname = ent.Layer ?? "0";
                                    if (ltab.Has(lname))
                                    {
                                        var ltr = (LayerTableRecord)tr.GetObject(ltab[lname], OpenMode.ForRead);
                                        var lc = ltr.Color.ColorValue;
                                        tr.Commit();
                                        // Packs the channels as 0xRRGGBB. For example, R=255,
                                        // G=128, B=0 gives 0xFF8000.
                                        return (lc.R << 16) | (lc.G << 8) | lc.B;
                                    }
                                    tr.Commit();
                                }
                            }
                        }
                        catch { }
                    }
                    // Reached for explicit colors and when the layer lookup failed or the layer is
                    // missing. Any exception here yields white, 0xFFFFFF.
                    var c = clr.ColorValue;
                    return (c.R << 16) | (c.G << 8) | c.B;
                }
                catch { return 0xFFFFFF; }
            }

            private static float EntityLineWeight(Entity ent)
            {
                try
                {
                    // A weight of 25 gives 0.25 * 4 = 1.0. Non-positive values use 0.3 and give
                    // 1.2. If reading fails, 1.2 is returned as well.
                    int lw = (int)ent.LineWeight;
                    double mm = lw > 0 ? lw / 100.0 : 0.3;
                    return (float)Math.Max(0.6, mm * 4.0);
                }
                catch { return 1.2f; }
            }

            /// <summary>
            /// Извлечь RGB из TrueColor-объекта трейтов AcGi.
            /// Если стоит IsByLayer/IsByBlock — не трогаем.
            /// </summary>
            private static int GetIntColorReflective(object trObj)
            {
                // Returns -1 for "no override", otherwise a packed 0xRRGGBB value.
                if (trObj == null) return -1;
                var tt = trObj.GetType();
                foreach (string flag in new[] { "IsByLayer", "IsByBlock" })
                {
                    var fp = tt.GetProperty(flag);
                    // Each flag is read only when present and typed bool. A true flag means the
                    // color is inherited, so -1 tells the caller to keep the entity color.
                    if (fp != null && fp.PropertyType == typeof(bool))
                    {
                        try
                        {
                            var vv = fp.GetValue(trObj, null);
                            if (vv is bool && (bool)vv) return -1;
                        }
                        catch { }
                    }
                }
                var rp = tt.GetProperty("Red");
                var gp = tt.GetProperty("Green");
                var bp = tt.GetProperty("Blue");
                // Without all three channel properties, no color can be read.
                if (rp == null || gp == null || bp == null) return -1;
                try
                {
                    int r = Convert.ToInt32(rp.GetValue(trObj, null));
                    int g = Convert.ToInt32(gp.GetValue(trObj, null));
                    int b = Convert.ToInt32(bp.GetValue(trObj, null));
                    // (0,0,0) = «по умолчанию». Проверяем IsByColor: если true — оставляем.
                    if (r == 0 && g == 0 && b == 0)
                    {
                        // If IsByColor is absent, unreadable or false, all-zero channels count as
                        // unset.
                        var bc = tt.GetProperty("IsByColor");
                        if (bc == null) return -1;
                        try { var v = bc.GetValue(trObj, null); bool isB = v is bool && (bool)v; if (!isB) return -1; } catch { return -1; }
                    }
                    return (r << 16) | (g << 8) | b;
                }
                catch { return -1; }
            }
        }
    }
}
