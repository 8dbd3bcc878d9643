/*
 * Builds a once-per-process catalog of transverse Mercator coordinate systems: three built-in
 * entries, then entries read from an embedded JSON resource whose objects carry the short keys c,
 * n, t and p. Lookups go through a case-insensitive key dictionary, with fallbacks to the built-in
 * factory names and to a single Name or Title match. Resolve picks a projection from a key, a
 * display name or a PROJ.4 string, and falls back to the catalog and then to Msk50Zone2. The
 * lookup members call EnsureLoaded before reading the shared lists, and load failures are written
 * to LastLoadInfo instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Projection = App.GeodeticTransforms.Projection;
using Ellipsoid = App.GeodeticTransforms.Ellipsoid;
using Datum7Params = App.GeodeticTransforms.Datum7Params;

namespace RastrNet.Core.Transforms
{
    /// <summary>
    /// Каталог локальных МСК.
    /// </summary>
    public static class CrsCatalog
    {
        /// <summary>
        /// Guards the one-time load in EnsureLoaded; reads of the lists after loading happen
        /// outside the lock.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Null until EnsureLoaded runs. Once set it stays non-null even if the embedded resource
        /// fails, so a failed load is not attempted again.
        /// </summary>
        private static List<CatalogEntry> _entries;
        /// <summary>
        /// Case-insensitive key index. Entries whose key is already present are skipped, so the
        /// first entry added for a key keeps it.
        /// </summary>
        private static Dictionary<string, CatalogEntry> _byKey;

        /// <summary>
        /// Status text from the last load, for example "embedded +120 (total 123)" or "embedded
        /// FAIL: ..." with the resource names found.
        /// </summary>
        public static string LastLoadInfo { get; private set; } = "";

        public static IReadOnlyList<CatalogEntry> All { get { EnsureLoaded(); return _entries; } }

        /// <summary>
        /// Returns null for a blank key, an unknown key, or a Name/Title that matches more than one
        /// entry.
        /// </summary>
        public static Projection? TryResolve(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            EnsureLoaded();
            // Only the dictionary lookup uses the trimmed key; the comparisons below use the key
            // as passed.
            if (_byKey.TryGetValue(key.Trim(), out var e)) return e.Crs;
            if (string.Equals(key, "Msk50Zone2", StringComparison.OrdinalIgnoreCase)) return Projection.Msk50Zone2();
            if (string.Equals(key, "Mggt", StringComparison.OrdinalIgnoreCase)) return Projection.Mggt();
            if (string.Equals(key, "Msk11Zone4", StringComparison.OrdinalIgnoreCase)) return Projection.Msk11Zone4();
            // Exact, case-insensitive match on Name or Title. Two or more matches count as
            // ambiguous and fall through to null.
            var match = _entries.Where(x =>
                x.Name.Equals(key, StringComparison.OrdinalIgnoreCase) ||
                x.Title.Equals(key, StringComparison.OrdinalIgnoreCase)).ToList();
            if (match.Count == 1) return match[0].Crs;
            return null;
        }

        /// <summary>
        /// Tries, in order: a built-in key, a display name naming MSK-11 zone 4, a parsed PROJ.4
        /// string, the catalog, and finally Msk50Zone2. It therefore never returns null.
        /// </summary>
        public static Projection Resolve(string key, string proj4, string displayName)
        {
            if (!string.IsNullOrWhiteSpace(key))
            {
                if (string.Equals(key, "Msk11Zone4", StringComparison.OrdinalIgnoreCase)) return Projection.Msk11Zone4();
                if (string.Equals(key, "Msk50Zone2", StringComparison.OrdinalIgnoreCase)) return Projection.Msk50Zone2();
                if (string.Equals(key, "Mggt", StringComparison.OrdinalIgnoreCase)) return Projection.Mggt();
            }
            var name = displayName ?? "";
            // Both substrings must be present, so "МСК-11 зона 4 Республика Коми" selects
            // Msk11Zone4 even when a different proj4 is also given.
            if (name.IndexOf("МСК-11", StringComparison.OrdinalIgnoreCase) >= 0 &&
                name.IndexOf("зона 4", StringComparison.OrdinalIgnoreCase) >= 0)
                return Projection.Msk11Zone4();
            if (!string.IsNullOrWhiteSpace(proj4))
            {
                // The parsed projection is named after displayName, else the key, else "Local".
                var parsed = TryParseProj4(string.IsNullOrWhiteSpace(displayName) ? (key ?? "Local") : displayName, proj4);
                if (parsed.HasValue) return parsed.Value;
            }
            // A blank key makes TryResolve return null, which gives the Msk50Zone2 default.
            return TryResolve(key) ?? Projection.Msk50Zone2();
        }

        /// <summary>
        /// Only exact (trimmed, case-insensitive) keys are found. The built-in Msk50Zone2 and Mggt
        /// entries return an empty string here, not null.
        /// </summary>
        public static string GetProj4(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            EnsureLoaded();
            return _byKey.TryGetValue(key.Trim(), out var e) ? e.Proj4 : null;
        }

        /// <summary>
        /// Substring match on Code, Name or Title. The result is a lazy query over the shared list;
        /// a blank filter returns the whole list.
        /// </summary>
        public static IEnumerable<CatalogEntry> Search(string filter)
        {
            EnsureLoaded();
            if (string.IsNullOrWhiteSpace(filter)) return _entries;
            var f = filter.Trim();
            return _entries.Where(x =>
                (x.Code != null && x.Code.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (x.Name != null && x.Name.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (x.Title != null && x.Title.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        public sealed class CatalogEntry
        {
            public string Key { get; set; } = "";
            public string Code { get; set; } = "";
            public string Name { get; set; } = "";
            public string Title { get; set; } = "";
            public string Proj4 { get; set; } = "";
            public Projection Crs { get; set; }

            public override string ToString()
            {
                // Falls back to Name when Title is empty; built-ins set both to the same text.
                return !string.IsNullOrEmpty(Title) ? Title : Name;
            }
        }

        /// <summary>
        /// Fills _entries and _byKey under the lock. Built-ins are added first, then JSON entries,
        /// and LastLoadInfo records the outcome.
        /// </summary>
        public static void EnsureLoaded()
        {
            lock (_lock)
            {
                if (_entries != null) return;
                _entries = new List<CatalogEntry>();
                _byKey = new Dictionary<string, CatalogEntry>(StringComparer.OrdinalIgnoreCase);
                LastLoadInfo = "";
                // Built-ins are added before the JSON, so they own their keys and a JSON entry
                // with the same code is skipped.
                AddBuiltin("Msk50Zone2", "МСК-50 зона 2", Projection.Msk50Zone2(), "");
                AddBuiltin("Mggt", "МГГТ", Projection.Mggt(), "");
                AddBuiltin("Msk11Zone4", "МСК-11 зона 4 Республика Коми", Projection.Msk11Zone4(),
                    "+proj=tmerc +lat_0=0 +lon_0=50.03333333333 +k=1 +x_0=4400000 +y_0=-6211057.628 +ellps=krass " +
                    "+towgs84=23.57,-140.95,-79.8,0,0.35,0.79,-0.22 +units=m +no_defs");
                System.Reflection.Assembly asm = null;
                try { asm = typeof(CrsCatalog).Assembly; }
                catch (Exception ex) { LastLoadInfo = "embedded FAIL: cannot get assembly: " + ex.Message; return; }
                try
                {
                    using (var st = FindManifestStream(asm))
                    {
                        if (st == null)
                        {
                            LastLoadInfo = "embedded FAIL: resource not found. resources=" + SafeResourceList(asm);
                            return;
                        }
                        using (var reader = new StreamReader(st))
                        {
                            ParseMinJsonArray(reader.ReadToEnd());
                            // Subtracts the three built-ins, so 123 entries are reported as
                            // "+120".
                            LastLoadInfo = "embedded +" + (_entries.Count - 3) + " (total " + _entries.Count + ")";
                        }
                    }
                    return;
                }
                catch (Exception ex)
                {
                    // On an exception, entries parsed before it stay in the list and are still
                    // served.
                    var inner = ex.InnerException != null
                        ? " | inner: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message
                        : "";
                    LastLoadInfo = "embedded FAIL: " + ex.GetType().Name + ": " + ex.Message + inner
                        + " | resources=" + SafeResourceList(asm);
                }
            }
        }

        /// <summary>
        /// Tries the exact resource name first, then any name ending in crs_catalog.min.json, then
        /// any ending in crs_catalog.json. Returns null if none opens.
        /// </summary>
        private static Stream FindManifestStream(System.Reflection.Assembly asm)
        {
            var s = asm.GetManifestResourceStream("RastrNet.Core.crs_catalog.min.json");
            if (s != null) return s;
            foreach (var n in asm.GetManifestResourceNames())
                if (n.EndsWith("crs_catalog.min.json", StringComparison.OrdinalIgnoreCase))
                { s = asm.GetManifestResourceStream(n); if (s != null) return s; }
            foreach (var n in asm.GetManifestResourceNames())
                if (n.EndsWith("crs_catalog.json", StringComparison.OrdinalIgnoreCase))
                { s = asm.GetManifestResourceStream(n); if (s != null) return s; }
            return null;
        }

        private static string SafeResourceList(System.Reflection.Assembly asm)
        {
            try
            {
                var names = asm.GetManifestResourceNames();
                if (names == null || names.Length == 0) return "(none)";
                // Lists at most 20 names, which keeps the status text short.
                return string.Join(", ", names.Take(20));
            }
            catch (Exception ex) { return "(resource list failed: " + ex.Message + ")"; }
        }

        private static void AddBuiltin(string key, string title, Projection cs, string proj4)
        {
            var e = new CatalogEntry { Key = key, Code = key, Name = title, Title = title, Proj4 = proj4, Crs = cs };
            _entries.Add(e);
            _byKey[key] = e;
        }

        /// <summary>
        /// Keeps only tmerc or utm strings that TryParseProj4 accepts. The key is the code, or the
        /// name when the code is empty; entries with an empty or duplicate key are dropped.
        /// </summary>
        private static void AddFromFields(string code, string name, string title, string proj4)
        {
            if (string.IsNullOrEmpty(proj4) || proj4.IndexOf("+proj=", StringComparison.OrdinalIgnoreCase) < 0) return;
            if (proj4.IndexOf("+proj=tmerc", StringComparison.OrdinalIgnoreCase) < 0 &&
                proj4.IndexOf("+proj=utm", StringComparison.OrdinalIgnoreCase) < 0) return;
            var cs = TryParseProj4(string.IsNullOrEmpty(title) ? name : title, proj4);
            if (cs == null) return;
            var key = !string.IsNullOrEmpty(code) ? code : name;
            if (string.IsNullOrEmpty(key) || _byKey.ContainsKey(key)) return;
            _entries.Add(new CatalogEntry
            {
                Key = key, Code = code, Name = name,
                Title = string.IsNullOrEmpty(title) ? name : title,
                Proj4 = proj4, Crs = cs.Value
            });
            _byKey[key] = _entries[_entries.Count - 1];
        }

        /// <summary>
        /// Minimal scanner for an array of objects whose values are quoted strings. The index i is
        /// shared with the local functions SkipWs and ReadStr.
        /// </summary>
        private static void ParseMinJsonArray(string json)
        {
            int i = 0, n = json.Length;
            // Input that does not start with '[' after whitespace adds nothing.
            SkipWs(); if (i >= n || json[i] != '[') return; i++;
            while (i < n)
            {
                SkipWs();
                if (i < n && json[i] == ']') break;
                if (json[i] == ',') { i++; continue; }
                // Characters between objects that are neither ',' nor '{' are skipped one at a
                // time.
                if (json[i] != '{') { i++; continue; }
                i++;
                string c = "", nm = "", t = "", p = "";
                while (i < n && json[i] != '}')
                {
                    SkipWs();
                    if (json[i] == ',') { i++; continue; }
                    var k = ReadStr();
                    SkipWs(); if (i < n && json[i] == ':') i++;
                    SkipWs();
                    var v = ReadStr();
                    // Only c (code), n (name), t (title) and p (proj4) are kept; other keys are
                    // read and ignored.
                    if (k == "c") c = v; else if (k == "n") nm = v; else if (k == "t") t = v; else if (k == "p") p = v;
                    SkipWs();
                }
                if (i < n && json[i] == '}') i++;
                // Called for every object, including one cut off at the end of input;
                // AddFromFields filters out incomplete data.
                AddFromFields(c, nm, t, p);
            }
            void SkipWs() { while (i < n && char.IsWhiteSpace(json[i])) i++; }
            // Returns "" without moving i when the next character is not a quote. Escapes \n, \r
            // and \t are translated, and any other escaped character is kept as itself, so \"
            // gives a quote.
            string ReadStr()
            {
                SkipWs();
                if (i >= n || json[i] != '"') return "";
                i++;
                var sb = new System.Text.StringBuilder();
                while (i < n)
                {
                    char ch = json[i++];
                    if (ch == '\\' && i < n)
                    {
                        char e = json[i++];
                        if (e == 'n') sb.Append('\n'); else if (e == 'r') sb.Append('\r'); else if (e == 't') sb.Append('\t'); else sb.Append(e);
                    }
                    else if (ch == '"') break;
                    else sb.Append(ch);
                }
                return sb.ToString();
            }
        }

        public static Projection? TryParseProj4(string name, string proj4)
        {
            try
            {
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var tok in proj4.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Tokens are split on spaces only. A flag without '=' such as +no_defs is
                    // stored as "true", and a repeated parameter keeps its last value.
                    if (!tok.StartsWith("+")) continue;
                    var body = tok.Substring(1);
                    int eq = body.IndexOf('=');
                    if (eq < 0) map[body] = "true"; else map[body.Substring(0, eq)] = body.Substring(eq + 1);
                }
                if (!map.ContainsKey("proj")) return null;
                var proj = map["proj"];
                bool isUtm = string.Equals(proj, "utm", StringComparison.OrdinalIgnoreCase);
                // Only tmerc and utm are accepted; any other +proj, or none, returns null.
                if (!string.Equals(proj, "tmerc", StringComparison.OrdinalIgnoreCase) && !isUtm) return null;
                double lon = GetD(map, "lon_0", 0), lat = GetD(map, "lat_0", 0), k = GetD(map, "k", 1);
                double x0 = GetD(map, "x_0", 0), y0 = GetD(map, "y_0", 0);
                if (isUtm && map.ContainsKey("zone"))
                {
                    int z = (int)GetD(map, "zone", 0);
                    // The UTM zone sets the central meridian: zone 37 gives -183 + 37*6 = 39.
                    // Zones outside 1..60 keep lon_0.
                    if (z >= 1 && z <= 60) lon = -183 + z * 6;
                    // The UTM defaults of 500000 m and 0.9996 apply only when +x_0 or +k is
                    // absent; y_0 stays as parsed or 0.
                    x0 = GetD(map, "x_0", 500000);
                    k = GetD(map, "k", 0.9996);
                }
                double dx = 0, dy = 0, dz = 0, rx = 0, ry = 0, rz = 0, s = 0;
                if (map.TryGetValue("towgs84", out var tw) && !string.IsNullOrEmpty(tw))
                {
                    var parts = tw.Split(',');
                    // Three values give only a shift; seven also fill the rotations and the ppm
                    // scale. Any other count leaves the later fields at 0.
                    if (parts.Length >= 3) { dx = ParseD(parts[0]); dy = ParseD(parts[1]); dz = ParseD(parts[2]); }
                    if (parts.Length >= 7) { rx = ParseD(parts[3]); ry = ParseD(parts[4]); rz = ParseD(parts[5]); s = ParseD(parts[6]); }
                }
                // Krasovsky is the default, so "krass" or an unknown ellps uses it. The other
                // ellipsoids are chosen by substring checks in this order.
                var elps = Ellipsoid.Krasovsky1940();
                if (map.TryGetValue("ellps", out var el))
                {
                    if (el.IndexOf("bessel", StringComparison.OrdinalIgnoreCase) >= 0) elps = Ellipsoid.Bessel1841();
                    else if (el.IndexOf("WGS", StringComparison.OrdinalIgnoreCase) >= 0) elps = Ellipsoid.Wgs84();
                    else if (el.IndexOf("gsk2011", StringComparison.OrdinalIgnoreCase) >= 0) elps = Ellipsoid.Gsk2011();
                }
                return new Projection
                {
                    Name = name,
                    Ellipsoid = elps,
                    CentralMeridian = lon, LatitudeOrigin = lat, ScaleFactor = k, FalseEasting = x0, FalseNorthing = y0,
                    DatumShift = new Datum7Params { DeltaX = dx, DeltaY = dy, DeltaZ = dz, RotationX = rx, RotationY = ry, RotationZ = rz, ScalePpm = s }
                };
            }
            catch { return null; }
        }

        private static double GetD(Dictionary<string, string> map, string key, double def)
        { return map.TryGetValue(key, out var v) ? ParseD(v) : def; }
        /// <summary>
        /// Parses with the invariant culture, so "0.9996" works whatever the current culture is;
        /// unparseable text becomes 0.
        /// </summary>
        private static double ParseD(string s)
        { return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0; }
    }
}
