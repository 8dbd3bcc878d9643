/*
 * Inserts a finished PNG into model space as a raster image stretched over a world box, and
 * optionally puts it in a group. SessionState.AutoCadMode chooses between two conventions. On the
 * whole-box path the definition is always loaded, and transparency and the group are applied again
 * in a later transaction. On the pixel-step path, NcMode may first convert the file to TIFF or BMP
 * in a temp folder, or request a Load. That path sets transparency before commit and runs a
 * reflection probe that tries and logs every transparency setting it can find.
 * MaterializeInsertImage must run before the definition is built, because it sets the load flag
 * that InsertRaster reads. NcMode is cached in static fields and stored in a text file beside the
 * plugin assembly.
 */
using System;
using System.IO;
using System.Reflection;
using HostMgd.ApplicationServices;
using Teigha.DatabaseServices;
using HostMgd.EditorInput;
using Teigha.Geometry;
using Application = HostMgd.ApplicationServices.Application;

namespace App.Map;

using Document = HostMgd.ApplicationServices.Document;

public static class RasterInserter
{
    /// <summary>
    /// When true, the orientation vectors span the whole box. When false, they are one pixel step.
    /// Example: a 100×50 box and a 200×100 px image give vectors 100 and 50 here, but 0.5 and 0.5
    /// on the pixel-step path.
    /// The pixel-step path is taken unless SessionState.AutoCadMode.
    /// </summary>
    private static bool UseAutoCADConvention => SessionState.AutoCadMode;
    /// <summary>
    /// Cleared by every MaterializeInsertImage call and set only for PNG_LOAD. InsertRaster reads
    /// it right after, so it reflects the current insert only.
    /// </summary>
    private static bool _loadOnInsert;
    /// <summary>
    /// Cached sidecar value; blank is kept as null.
    /// </summary>
    private static string? _ncModeLoaded;
    /// <summary>
    /// Marks the cache as filled, so the sidecar file is read at most once per process unless the
    /// setter runs first.
    /// </summary>
    private static bool _ncModeLoadedInit;

    public static bool IsLoadOnInsert() => _loadOnInsert;

    private static void SetLoadOnInsert(bool value) => _loadOnInsert = value;

    /// <summary>
    /// Persist / load the NC channel choice in a tiny sidecar file next to the plugin dll.
    /// </summary>
    private static string NCModeFile()
        => Path.Combine(Path.GetDirectoryName(typeof(RasterInserter).Assembly.Location) ?? ".", "RastrNet_ncmode.txt");

    public static string? NcMode
    {
        get
        {
            // First read only: a missing or unreadable file gives null, and that null is cached
            // too.
            if (!_ncModeLoadedInit)
            {
                _ncModeLoadedInit = true;
                try
                {
                    _ncModeLoaded = File.Exists(NCModeFile()) ? File.ReadAllText(NCModeFile()).Trim() : null;
                }
                catch { _ncModeLoaded = null; }
            }
            // Blank values come back as null, so MaterializeInsertImage falls through to the
            // environment variable.
            return string.IsNullOrWhiteSpace(_ncModeLoaded) ? null : _ncModeLoaded;
        }
        set
        {
            // Setting fills the cache, turns blank into null and writes an empty file for null.
            // Write failures are ignored, so the value still holds in memory for this process.
            _ncModeLoadedInit = true;
            _ncModeLoaded = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            try { File.WriteAllText(NCModeFile(), _ncModeLoaded ?? ""); } catch { }
        }
    }

    /// <summary>
    /// Insert a raster image stretched over the given box and, if a group name is given,
    /// add it to that group.
    /// </summary>
    public static void InsertRaster(
        string imagePath,
        double ax, double ay, double bx, double by,
        string? groupName = null)
    {
        // Both checks run before the document is touched, so a bad path leaves the drawing
        // unchanged.
        if (string.IsNullOrWhiteSpace(imagePath))
            throw new ArgumentException("Путь пуст.", nameof(imagePath));
        if (!File.Exists(imagePath))
            throw new FileNotFoundException("Файл растра не найден.", imagePath);

        Document doc = Application.DocumentManager.MdiActiveDocument
                       ?? throw new InvalidOperationException("Нет документа.");
        Database db = doc.Database;
        Editor ed = doc.Editor;

        // Corners may arrive in any order. A box thinner than 1e-9 in either direction is
        // rejected, since it would give a zero orientation vector.
        double minX = Math.Min(ax, bx), maxX = Math.Max(ax, bx);
        double minY = Math.Min(ay, by), maxY = Math.Max(ay, by);
        double bboxW = maxX - minX, bboxH = maxY - minY;
        if (bboxW < 1e-9 || bboxH < 1e-9)
            throw new InvalidOperationException("Нулевая рамка.");

        // May swap in a converted temp copy. This call must precede the Load decision below,
        // because it sets the load-on-insert flag.
        string effPath = MaterializeInsertImage(imagePath);

        int pw, ph;
        // Pixel size is read from the file actually inserted, which can be the converted copy.
        using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(effPath))
        { pw = bmp.Width; ph = bmp.Height; }
        if (pw <= 0 || ph <= 0)
            throw new InvalidOperationException("Нулевой размер: " + effPath);

        // AutoCAD convention: orientation vectors span the whole box; otherwise one pixel step.
        double vecX, vecY;
        if (UseAutoCADConvention)
        {
            vecX = bboxW;
            vecY = bboxH;
        }
        else
        {
            // Each vector here is one pixel's world size, so pw·vecX equals the box width and
            // ph·vecY the height.
            vecX = bboxW / pw;
            vecY = bboxH / ph;
        }

        ObjectId eid = ObjectId.Null;
        // The lock covers the insert transaction, the follow-up transactions and the group flush.
        using (doc.LockDocument())
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                        bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                    RasterImageDef def = new RasterImageDef { SourceFileName = effPath };
                    // Load runs on the whole-box path or when PNG_LOAD set the flag; the default
                    // PNG mode leaves the definition unloaded.
                    if (UseAutoCADConvention || IsLoadOnInsert())
                    {
                        def.Load();
                        DiagnosticLog.LogLine("[InsGeo] Load() OK");
                    }
                    else
                    {
                        DiagnosticLog.LogLine("[InsGeo] NO Load (external convention, pixel-step)");
                    }

                    // The image dictionary is created on first use in a drawing.
                    ObjectId dictId = RasterImageDef.GetImageDictionary(db);
                    if (dictId == ObjectId.Null)
                        dictId = RasterImageDef.CreateImageDictionary(db);
                    DBDictionary dict = (DBDictionary)tr.GetObject(dictId, OpenMode.ForWrite);

                    // The key is RastrNet_ plus the first eight hex digits of a new GUID. On a
                    // clash, a suffix from clock ticks mod 10000 is appended.
                    string key = "RastrNet_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                    if (dict.Contains(key))
                        key = key + "_" + (DateTime.Now.Ticks % 10000);
                    // def gets its ObjectId only once it is added and registered, so both steps
                    // come before the image that refers to it is built.
                    dict.SetAt(key, def);
                    tr.AddNewlyCreatedDBObject(def, true);

                    // The origin is the box's lower-left corner; the vectors run along X and Y
                    // only, so the image is never rotated.
                    RasterImage img = new RasterImage
                    {
                        ImageDefId = def.ObjectId,
                        Orientation = new CoordinateSystem3d(
                            new Point3d(minX, minY, 0),
                            new Vector3d(vecX, 0, 0),
                            new Vector3d(0, vecY, 0)),
                        ShowImage = true,
                    };
                    ms.AppendEntity(img);
                    tr.AddNewlyCreatedDBObject(img, true);

                    // Pixel-step path only. Transparency is set inside this transaction and then
                    // the probe runs; a failure in either is logged and does not stop the insert.
                    if (!UseAutoCADConvention)
                    {
                        try { img.ImageTransparency = true;
                            DiagnosticLog.LogLine("[TranspFix] ImageTransparency=true (pre-commit)"); }
                        catch (Exception exT) { DiagnosticLog.LogLine("[TranspFix] pre-commit ImageTransparency fail: " + exT.Message); }
                        try { ProbeTransparency(img, def); }
                        catch (Exception exProbe) { DiagnosticLog.LogLine("[TranspFix] probe fail: " + exProbe.Message); }
                    }

                    // This runs on both paths; a group failure is only logged and the image is
                    // still inserted.
                    if (!string.IsNullOrEmpty(groupName))
                    {
                        try { RasterGroupManager.AssignToGroup(img, db, tr, groupName!); }
                        catch (Exception exG) { DiagnosticLog.LogLine("[TranspFix] group fail: " + exG.Message); }
                    }

                    // The ObjectId is kept so the follow-up transactions can reopen the image
                    // after commit.
                    eid = img.ObjectId;
                    tr.Commit();
                    DiagnosticLog.LogLine($"[InsGeo] {(UseAutoCADConvention ? "AC" : "NC")} bboxW={bboxW:R} bboxH={bboxH:R} " +
                        $"px={pw}x{ph} setVecX={vecX:R} setVecY={vecY:R} origin=({minX:R},{minY:R})");
                    DiagnosticLog.LogLine($"Insert OK {key} -> {effPath} ({pw}x{ph})");
                }
                catch (Exception ex)
                {
                    // Any failure here undoes the whole insert, is logged and shown, and is
                    // rethrown to the caller.
                    tr.Abort();
                    DiagnosticLog.LogException("RasterInsert", ex);
                    ed?.WriteMessage("\n❌ Вставка: " + ex.Message);
                    throw;
                }
            }

            // Post-commit, in a fresh transaction: set Transparency, then read back to verify.
            try
            {
                // Whole-box path: transparency and the group are applied to the committed image in
                // a fresh transaction. On the pixel-step path this transaction changes nothing.
                using (Transaction tr2 = db.TransactionManager.StartTransaction())
                {
                    if (UseAutoCADConvention)
                    {
                        RasterImage? img2 = tr2.GetObject(eid, OpenMode.ForWrite) as RasterImage;
                        if (img2 != null)
                        {
                            try { img2.ImageTransparency = true; }
                            catch (Exception exT) { DiagnosticLog.LogLine("[TranspFix] AC set fail: " + exT.Message); }
                            try { if (!string.IsNullOrEmpty(groupName)) RasterGroupManager.AssignToGroup(img2, db, tr2, groupName!); }
                            catch (Exception exG) { DiagnosticLog.LogLine("[TranspFix] AC group fail: " + exG.Message); }
                        }
                    }
                    tr2.Commit();
                }
                // A separate read-only transaction reads ImageTransparency back, only for the log.
                using (Transaction tr3 = db.TransactionManager.StartTransaction())
                {
                    RasterImage? img3 = tr3.GetObject(eid, OpenMode.ForRead) as RasterImage;
                    DiagnosticLog.LogLine($"[TranspFix] read-back ImageTransparency={img3!.ImageTransparency}");
                    tr3.Commit();
                }
            }
            catch (Exception exPost)
            {
                // Failures after the commit are only logged; the inserted image stays in the
                // drawing.
                DiagnosticLog.LogLine("[InsGeo] post-commit transparency/group: " + exPost.Message);
            }

            // Runs after every transaction has closed, while still under the document lock.
            RasterGroupManager.FlushPendingAssignments();
        }
    }

    // ---------- Transparency probe (instruments whatever API we have) ----------

    /// <summary>Try every plausible way to make a raster truly transparent.</summary>
    private static void ProbeTransparency(RasterImage img, RasterImageDef def)
    {
        // Order: set Transparency to Opaque, dump the property list, then try each static
        // Transparency value. Only when the raster has a Transparency property does it go on to
        // the named properties below.
        TrySetOpaque(img);
        LogMapAllMembers(img);
        if (!LogPropMembers(img))
            return;
        // Each name is probed separately. Missing or read-only properties are logged and skipped,
        // bool ones are set true, and others get a white Color when that type fits.
        foreach (string prop in new[] { "TransparentColor", "TransparentColour",
                                        "BackgroundTransparent", "UseTransparentColor" })
        {
            try
            {
                PropertyInfo? pi = img.GetType().GetProperty(prop);
                if (pi == null) continue;
                DiagnosticLog.LogLine($"[TranspProbe] raster.{prop} ({pi.PropertyType.Name}, canWrite={pi.CanWrite})");
                if (!pi.CanWrite) continue;
                if (pi.PropertyType == typeof(bool))
                {
                    pi.SetValue(img, true);
                    DiagnosticLog.LogLine($"[TranspProbe] set {prop}=true");
                }
                else
                {
                    // MakeColorValue throws when no Color type is found; the catch below logs that
                    // once per property name.
                    object col = MakeColorValue(255, 255, 255);
                    if (pi.PropertyType.IsAssignableFrom(col.GetType()))
                    {
                        pi.SetValue(img, col);
                        DiagnosticLog.LogLine($"[TranspProbe] set {prop}=white");
                    }
                }
            }
            catch (Exception exT) { DiagnosticLog.LogLine($"[TranspProbe] {prop} fail: " + exT.Message); }
        }
        // On the definition the same names are only logged, never set.
        if (def != null)
        {
            foreach (string prop in new[] { "TransparentColor", "TransparentColour", "BackgroundTransparent" })
            {
                try
                {
                    PropertyInfo? pi = def.GetType().GetProperty(prop);
                    if (pi == null) continue;
                    DiagnosticLog.LogLine($"[TranspProbe] def.{prop} ({pi.PropertyType.Name}, canWrite={pi.CanWrite})");
                }
                catch { }
            }
        }
    }

    /// <summary>Set RasterImage.Transparency to the "Opaque" member of its static helper type.</summary>
    private static bool TrySetOpaque(RasterImage img)
    {
        try
        {
            // Uses reflection only, so it runs whether or not the loaded API has the property. It
            // returns false when the property or an Opaque member is missing, or when setting it
            // throws.
            PropertyInfo? pi = img.GetType().GetProperty("Transparency");
            if (pi == null) return false;
            object? val = null;
            // Takes the first public static field or property named Opaque (any case) on the
            // property's type that yields a non-null value.
            foreach (var m in pi.PropertyType.GetMembers(BindingFlags.Public | BindingFlags.Static))
            {
                if (!string.Equals(m.Name, "Opaque", StringComparison.OrdinalIgnoreCase)) continue;
                val = (m as FieldInfo)?.GetValue(null) ?? (m as PropertyInfo)?.GetValue(null, null);
                if (val != null) break;
            }
            if (val == null) return false;
            pi.SetValue(img, val);
            DiagnosticLog.LogLine("[TranspProbe] entity Transparency = Opaque");
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticLog.LogLine("[TranspProbe] opaque fail: " + ex.Message);
            return false;
        }
    }

    /// <summary>Dump full property list of RasterImage to the log.</summary>
    private static void LogMapAllMembers(RasterImage img)
    {
        try
        {
            var sb = new System.Text.StringBuilder("[TranspProbe-MAP] RasterImage props: ");
            // Logs each public instance property as name:type(rw), with - for a missing accessor,
            // for example ShowImage:Boolean(rw).
            foreach (var p in img.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                sb.Append(p.Name).Append(':').Append(p.PropertyType.Name).Append('(')
                  .Append(p.CanRead ? 'r' : '-').Append(p.CanWrite ? 'w' : '-').Append(") ");
            DiagnosticLog.LogLine(sb.ToString());
        }
        catch (Exception ex) { DiagnosticLog.LogLine("[TranspProbe-MAP] fail: " + ex.Message); }
    }

    /// <summary>For each public static member that returns the Transparency type, attempt SetValue.
    /// Returns false when the raster has no Transparency property.</summary>
    private static bool LogPropMembers(RasterImage img)
    {
        PropertyInfo? pi = img.GetType().GetProperty("Transparency");
        // Returning false here makes ProbeTransparency stop; every other path returns true,
        // whether or not a value took effect.
        if (pi == null) { DiagnosticLog.LogLine("[TranspProbe] no Transparency prop on raster"); return false; }
        Type transType = pi.PropertyType;
        DiagnosticLog.LogLine("[TranspProbe] Transparency type = " + transType.FullName);

        // Collect all static members of that type
        var candidates = new System.Collections.Generic.List<(string name, object? val)>();
        // Candidates are static fields and readable properties whose type equals or is assignable
        // from the Transparency type. A value whose read throws stays null and is skipped later.
        // The log line lists every static member, whether it is a candidate or not.
        try
        {
            var all = transType.GetMembers(BindingFlags.Public | BindingFlags.Static);
            var sb = new System.Text.StringBuilder();
            sb.Append("[TranspProbe-MAP] Transparency statics: ");
            foreach (var m in all)
            {
                string mt = "?";
                object? val = null;
                if (m is FieldInfo f)
                {
                    mt = f.FieldType.Name;
                    try { val = f.GetValue(null); } catch { }
                    if (f.FieldType == transType || f.FieldType.IsAssignableFrom(transType))
                        candidates.Add((f.Name, val));
                }
                else if (m is PropertyInfo p && p.GetGetMethod() != null)
                {
                    mt = p.PropertyType.Name;
                    try { val = p.GetValue(null, null); } catch { }
                    if (p.PropertyType == transType || p.PropertyType.IsAssignableFrom(transType))
                        candidates.Add((p.Name, val));
                }
                sb.Append(m.Name).Append(':').Append(mt).Append(' ');
            }
            DiagnosticLog.LogLine(sb.ToString());
        }
        catch (Exception ex)
        {
            DiagnosticLog.LogLine("[TranspProbe-MAP] statics fail: " + ex.Message);
        }

        bool ok = false;
        // Tries candidates in declaration order and stops at the first whose read-back text is
        // neither "(0)" nor "null".
        foreach (var c in candidates)
        {
            if (c.val == null) continue;
            try
            {
                pi.SetValue(img, c.val);
                object? rt = pi.GetValue(img, null);
                string txt = rt == null ? "null" : rt.ToString()!;
                DiagnosticLog.LogLine($"[TranspProbe] set Transparency = Transparency.{c.name}  read-back = {txt}");
                if (txt != "(0)" && txt != "null")
                {
                    DiagnosticLog.LogLine("[TranspProbe] *** TRANSPARENCY APPLIED via " + c.name);
                    ok = true;
                    break;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.LogLine($"[TranspProbe] set {c.name} fail: " + ex.Message);
            }
        }
        // Fallbacks when no candidate took effect: null, every one-argument byte or int
        // constructor with 255, then the byte/int constructor helper and a white-colour
        // constructor. Each fallback only logs its read-back or failure and does not stop the
        // others.
        if (!ok)
        {
            // Try setting null
            try { pi.SetValue(img, null); object? rt = pi.GetValue(img, null); DiagnosticLog.LogLine("[TranspProbe] set Transparency=null read-back=" + (rt?.ToString() ?? "null")); } catch (Exception ex) { DiagnosticLog.LogLine("[TranspProbe] null fail: " + ex.Message); }

            // Try ctor with a single int/byte param of value 255
            foreach (var ctor in transType.GetConstructors())
            {
                try
                {
                    var ps = ctor.GetParameters();
                    object? val = null;
                    var sb2 = new System.Text.StringBuilder();
                    foreach (var pp in ps) sb2.Append(pp.ParameterType.Name).Append(',');
                    // Only constructors with a single byte or int parameter are invoked; any other
                    // signature is skipped.
                    if (ps.Length == 1 && ps[0].ParameterType == typeof(byte)) val = ctor.Invoke(new object[] { (byte)255 });
                    else if (ps.Length == 1 && ps[0].ParameterType == typeof(int)) val = ctor.Invoke(new object[] { 255 });
                    else continue;
                    pi.SetValue(img, val);
                    object? rt = pi.GetValue(img, null);
                    DiagnosticLog.LogLine($"[TranspProbe] ctor Transparency({sb2}) read-back={rt}");
                }
                catch (Exception ex) { DiagnosticLog.LogLine("[TranspProbe] ctor fail: " + ex.Message); }
            }

            TrySetByByteRgb(transType, img, "C:alpha255", (byte)255);        // maybe alpha
            TrySetByColorStrategy(transType, img, "white", () => MakeColorValue(255, 255, 255));
        }
        return true;
    }

    /// <summary>Create a color value via a Color type found in a "Colors" or "Teigha" namespace.</summary>
    private static object MakeColorValue(byte r, byte g, byte b)
    {
        Type? ColorType = null;
        // Scans every loaded assembly for a type named Color whose namespace contains Colors or
        // Teigha. Assemblies whose types cannot be listed are skipped, and the first match wins.
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            try { foreach (var t in asm.GetTypes()) if (t.Name == "Color" && (t.Namespace?.Contains("Colors") == true || t.Namespace?.Contains("Teigha") == true)) { ColorType = t; break; } }
            catch { }
            if (ColorType != null) break;
        }
        if (ColorType == null) throw new InvalidOperationException("Teigha.Colors.Color type not found");
        // Prefers a static FromRgb(byte, byte, byte), then any public static FromRgb overload.
        var fromRgb = ColorType.GetMethod("FromRgb", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(byte), typeof(byte), typeof(byte) }, null)
                   ?? ColorType.GetMethod("FromRgb", BindingFlags.Public | BindingFlags.Static);
        if (fromRgb != null)
        {
            var ps = fromRgb.GetParameters();
            if (ps.Length == 3)
                return fromRgb.Invoke(null, new object[] { r, g, b })!;
            // Single-int forms get the colour packed with red in the low byte as r | g<<8 | b<<16.
            // For example, (255,0,0) gives 255 and (0,0,255) gives 16711680.
            if (ps.Length == 1 && ps[0].ParameterType == typeof(int))
                return fromRgb.Invoke(null, new object[] { r | (g << 8) | (b << 16) })!;
        }
        // Next come a (byte, byte, byte) constructor, then an int constructor with the same
        // packing.
        var ctor3 = ColorType.GetConstructor(new[] { typeof(byte), typeof(byte), typeof(byte) });
        if (ctor3 != null) return ctor3.Invoke(new object[] { r, g, b });
        var ctor1 = ColorType.GetConstructor(new[] { typeof(int) });
        if (ctor1 != null) return ctor1.Invoke(new object[] { r | (g << 8) | (b << 16) });
        throw new InvalidOperationException("No suitable Color ctor/method");
    }

    private static void TrySetByColorStrategy(Type transType, RasterImage img, string label, Func<object> f)
    {
        try
        {
            // A black value is built only to learn the Color type, then a Transparency constructor
            // taking that type is looked up. A missing Color type throws and is logged below.
            var ctor = transType.GetConstructor(new[] { MakeColorValue(0,0,0).GetType() });
            if (ctor != null)
            {
                // The colour from f is wrapped by that constructor and assigned through
                // reflection.
                var val = f();
                var tval = ctor.Invoke(new[] { val });
                img.GetType().GetProperty("Transparency")!.SetValue(img, tval);
                DiagnosticLog.LogLine("[TranspProbe] set Transparency via ctor(Color) strategy=" + label);
            }
        }
        catch (Exception ex) { DiagnosticLog.LogLine($"[TranspProbe] ctor(Color) {label} fail: " + ex.Message); }
    }

    private static void TrySetByByteRgb(Type transType, RasterImage img, string label, byte v)
    {
        try
        {
            // Prefers a byte constructor, then an int one; for int, v is widened, so 255 stays
            // 255.
            var ctor = transType.GetConstructor(new[] { typeof(byte) })
                    ?? transType.GetConstructor(new[] { typeof(int) });
            if (ctor != null)
            {
                object val;
                if (ctor.GetParameters()[0].ParameterType == typeof(byte)) val = ctor.Invoke(new object[] { v });
                else                                                        val = ctor.Invoke(new object[] { (int)v });
                img.GetType().GetProperty("Transparency")!.SetValue(img, val);
                DiagnosticLog.LogLine("[TranspProbe] set Transparency via ctor(byte) strategy=" + label);
            }
        }
        catch (Exception ex) { DiagnosticLog.LogLine($"[TranspProbe] ctor(byte) {label} fail: " + ex.Message); }
    }

    // ---------- Helpers ----------

    /// <summary>Materialize (or normalise) the image we hand to AcDbRasterImageDef.
    /// Modes (sidecar file, else env: RASTRNET_NC_MODE):
    ///   PNG        (default) raw PNG path, no Load(), entity.ImageTransparency=true
    ///   PNG_LOAD   raw PNG path + def.Load()
    ///   TIFF       materialize as TIFF (alpha preserved)
    ///   BMP        materialize as BMP (alpha usually lost regardless, kept for compat)
    /// AutoCAD convention (probe drawings) bypasses this and returns the source verbatim.</summary>
    private static string MaterializeInsertImage(string shippedRasterPath)
    {
        // The flag is cleared first, so a PNG_LOAD from an earlier insert does not carry over.
        SetLoadOnInsert(false);
        try
        {
            // The whole-box path always inserts the source file as is.
            if (UseAutoCADConvention) return shippedRasterPath;
            // Matching ignores case and surrounding spaces, so " tiff " selects TIFF; a blank
            // sidecar falls through to the environment variable.
            string mode = (NcMode ?? System.Environment.GetEnvironmentVariable("RASTRNET_NC_MODE") ?? "PNG")
                          .Trim().ToUpperInvariant();
            // RASTRNET_NC_PNG=1 turns a BMP mode back into plain PNG.
            if (mode == "BMP" && System.Environment.GetEnvironmentVariable("RASTRNET_NC_PNG") == "1")
                mode = "PNG";   // manual PNG-BMP alpha test (no export alpha restore)

            switch (mode)
            {
                case "PNG":
                    DiagnosticLog.LogLine("[InsGeo] NC mode PNG: alpha сохранена, без Load(), ImageTransparency=true");
                    return shippedRasterPath;
                case "PNG_LOAD":
                    SetLoadOnInsert(true);
                    DiagnosticLog.LogLine("[InsGeo] NC mode PNG_LOAD: альфа + Load()");
                    return shippedRasterPath;
                case "TIFF":
                    return MaterializeToTiff(shippedRasterPath);
                case "BMP":
                    DiagnosticLog.LogLine("[InsGeo] NC mode BMP: ВНИМАНИЕ — alpha обычно теряется, фон непрозрачный");
                    return MaterializeToBmp(shippedRasterPath);
                default:
                    // Unknown modes use the source file, like PNG.
                    DiagnosticLog.LogLine("[InsGeo] NC mode fallback PNG (alpha)");
                    return shippedRasterPath;
            }
        }
        catch (Exception ex)
        {
            // A conversion failure falls back to the source file, so the insert still goes ahead.
            DiagnosticLog.LogLine("[InsGeo] PrepareRasterPath FAIL: " + ex.Message);
            return shippedRasterPath;
        }
    }

    /// <summary>RGBA to BMP: DrawImage onto a 32bppPArgb target Graphics.Clear(Transparent).</summary>
    private static string MaterializeToBmp(string shippedRasterPath)
    {
        // Redraws the image at the same size onto a premultiplied 32-bit canvas cleared to
        // transparent. Nearest-neighbour sampling with a half-pixel offset keeps the pixels one to
        // one, and the result is saved under a new GUID name in RastrNet_img in the temp folder.
        using (var srcBmp = new System.Drawing.Bitmap(shippedRasterPath))
        {
            int pw = srcBmp.Width, ph = srcBmp.Height;
            string dir = Path.Combine(Path.GetTempPath(), "RastrNet_img");
            Directory.CreateDirectory(dir);
            string outPath = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".bmp");
            var bmp32 = new System.Drawing.Bitmap(pw, ph, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try
            {
                using (var g = System.Drawing.Graphics.FromImage(bmp32))
                {
                    g.Clear(System.Drawing.Color.Transparent);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    g.DrawImage(srcBmp, 0, 0, pw, ph);
                }
                bmp32.Save(outPath, System.Drawing.Imaging.ImageFormat.Bmp);
                DiagnosticLog.LogLine($"[InsGeo] ToBmp32 -> {outPath} px={pw}x{ph} bytes={new FileInfo(outPath).Length}");
                // The returned temp path becomes the definition's source file, so the drawing
                // references this copy, not the rendered PNG.
                return outPath;
            }
            finally { bmp32.Dispose(); }
        }
    }

    /// <summary>RGBA to TIFF: DrawImage onto a 32bppPArgb target, saved as TIFF.</summary>
    private static string MaterializeToTiff(string shippedRasterPath)
    {
        // Same redraw as the BMP path, saved as TIFF to a new GUID name in the same temp folder.
        using (var srcBmp = new System.Drawing.Bitmap(shippedRasterPath))
        {
            int pw = srcBmp.Width, ph = srcBmp.Height;
            string dir = Path.Combine(Path.GetTempPath(), "RastrNet_img");
            Directory.CreateDirectory(dir);
            string outPath = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".tif");
            var bmp32 = new System.Drawing.Bitmap(pw, ph, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try
            {
                using (var g = System.Drawing.Graphics.FromImage(bmp32))
                {
                    g.Clear(System.Drawing.Color.Transparent);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    g.DrawImage(srcBmp, 0, 0, pw, ph);
                }
                bmp32.Save(outPath, System.Drawing.Imaging.ImageFormat.Tiff);
                DiagnosticLog.LogLine($"[InsGeo] ToTiff32 -> {outPath} px={pw}x{ph}");
                // As with BMP, the definition will point at this temp TIFF.
                return outPath;
            }
            finally { bmp32.Dispose(); }
        }
    }
}
