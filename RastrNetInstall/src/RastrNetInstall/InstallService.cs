/*
 * Installs and removes a CAD plugin from ZIP packages in a setup directory. Install first clears
 * earlier leftovers: a machine-wide bundle, registry application entries and old autoload files.
 * It then unpacks the AutoCAD package into a per-user bundle with one folder per target framework.
 * It unpacks the nanoCAD package into one folder per product and framework, registers the DLL in
 * nApp.ini and adds an include line to userdata.cfg. Each copied framework folder goes through the
 * same sequence: copy, place the native DLL, purge build leftovers, add certificates. Uninstall
 * undoes these edits in every nanoCAD profile it finds. Both methods report progress and problems
 * through the Log and Errors lists of an InstallResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.Win32;

namespace RastrNetInstall
{
    /// <summary>
    /// Установка / удаление плагина для AutoCAD и nanoCAD. ZIP-пакеты распаковываются во временную папку,
    /// затем копируются только файлы нужных TFM; подстановка другого TFM не допускается.
    /// </summary>
    public static class InstallService
    {
        /// <summary>
        /// Written into INSTALL.txt, and put in place of {APP_VERSION} in the manifest template or
        /// in the default manifest.
        /// </summary>
        public const string AppVersion = "1.1.0";
        /// <summary>
        /// These series bounds appear only in the built-in default manifest: the net48 build covers
        /// R24.0 to R24.3 and the net8 build covers R25.0 to R26.0.
        /// </summary>
        public const string AcadNet48Min = "R24.0";
        public const string AcadNet48Max = "R24.3";
        public const string AcadNet8Min = "R25.0";
        public const string AcadNet8Max = "R26.0";
        /// <summary>
        /// Both codes go into the manifest in braced "B" format. The template path upper-cases
        /// them; the default manifest uses the Guid's own lower-case text.
        /// </summary>
        public static readonly Guid ProductCode = new Guid("A1B2C3D4-E5F6-7890-ABCD-EF1234567890");
        public static readonly Guid UpgradeCode = new Guid("B2C3D4E5-F6A7-8901-BCDE-F12345678901");

        /// <summary>
        /// Roaming per-user folder. It holds the bundle the installer writes, the nanoCAD copies
        /// and the nanoCAD profile configs.
        /// </summary>
        private static string AppData { get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } }
        /// <summary>
        /// Machine-wide folder. Only deletion happens here, and that can fail without administrator
        /// rights.
        /// </summary>
        private static string ProgramData { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); } }

        /// <summary>
        /// Install writes only UserBundle. MachineBundle is only ever deleted, by the legacy
        /// cleanup and by Uninstall.
        /// </summary>
        public static string UserBundle { get { return Path.Combine(AppData, "Autodesk", "ApplicationPlugins", "RastrNet.bundle"); } }
        public static string MachineBundle { get { return Path.Combine(ProgramData, "Autodesk", "ApplicationPlugins", "RastrNet.bundle"); } }
        /// <summary>
        /// The nanoCAD copies go under NanoRoot\&lt;product&gt;\&lt;framework&gt;. Uninstall
        /// removes the parent RastrNet\Map folder as a whole.
        /// </summary>
        public static string NanoRoot { get { return Path.Combine(AppData, "RastrNet", "Map", "nanoCAD"); } }

        /// <summary>
        /// Never throws. Any exception stops the remaining steps and only its message lands in
        /// Errors, so ARP registration is skipped once an earlier step has thrown. The targets
        /// sequence is enumerated twice, once per CAD kind.
        /// </summary>
        public static InstallResult Install(string setupDir, IEnumerable<CadInstance> targets)
        {
            var res = new InstallResult();
            try
            {
                var acad = targets.Where(t => t.Kind == CadKind.AutoCAD && t.Selected).ToList();
                var nano = targets.Where(t => t.Kind == CadKind.NanoCAD && t.Selected).ToList();

                // Cleanup runs before copying, so an older machine-wide bundle or registry entry
                // cannot load a second copy next to the new one.
                RemoveLegacyAutoload(res);

                // One bundle serves every selected AutoCAD, and is all that is installed when no target
                // is selected. Each TFM's series range is declared in PackageContents.xml.
                if (acad.Count > 0 || nano.Count == 0)
                    InstallAutoCADBundle(setupDir, UserBundle, res);

                // Each selected nanoCAD instance gets its own copy and its own profile config
                // edits.
                if (nano.Count > 0)
                    InstallNanoCAD(setupDir, NanoRoot, nano, res);

                // The note is written as UTF-8 without a BOM. It lists both install paths, the
                // commands and the /uninstall switch.
                var info = Path.Combine(AppData, "RastrNet", "Map", "INSTALL.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(info));
                File.WriteAllText(info, "RastrNet Map " + AppVersion + "\r\n" +
                    "AutoCAD bundle: " + UserBundle + "\r\n" +
                    "nanoCAD: " + NanoRoot + "\r\n" +
                    "Команды: Rstr_Nspd, Rstr_Fgislk, Rstr_Yandex, Rstr_Google, *_sv, Rstr_Save_Wrd, Rstr_Load_Wrd\r\n" +
                    "Удаление: RastrNetMapSetup.exe /uninstall\r\n", new UTF8Encoding(false));
                // Reached only when every earlier step returned without throwing; per-step
                // problems recorded in Errors do not stop it.
                ArpRegistration.Register(setupDir, res);
                res.Log.Add("Готово. Перезапустите САПР.");
            }
            catch (Exception ex)
            {
                // Only the message is kept. The stack trace and the step that failed are not
                // recorded.
                res.Errors.Add(ex.Message);
            }
            return res;
        }

        /// <summary>
        /// Shared by Install and Uninstall. Every deletion here is best-effort, and only the
        /// machine bundle failure is reported as an error.
        /// </summary>
        private static void RemoveLegacyAutoload(InstallResult res)
        {
            // Дубль из ProgramData/.../ApplicationPlugins — без прав админа не удалится, оставит плагин двойной загрузкой
            if (Directory.Exists(MachineBundle))
            {
                if (TryDeleteDir(MachineBundle)) res.Log.Add("Удалён дубль bundle (ProgramData)");
                else res.Errors.Add("Не удалось удалить " + MachineBundle + " — запустите деинсталятор от администратора, " +
                                    "иначе плагин загрузится дважды.");
            }

            // SOFTWARE\Autodesk\AutoCAD\R2x.0\ACAD-xxx\Applications\RastrNetMap
            foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                // Walks two levels under each base key: release keys, then profile keys. The
                // resulting path is relative to k, which is why the delete runs on k rather than
                // on g.
                foreach (var basePath in new[] { @"SOFTWARE\Autodesk\AutoCAD", @"Software\Nanosoft" })
                {
                    // A base key that cannot be opened for writing, such as HKLM without rights,
                    // throws and is skipped silently.
                    try
                    {
                        using (var k = root.OpenSubKey(basePath, true))
                        {
                            if (k == null) continue;
                            foreach (var rel in k.GetSubKeyNames())
                            {
                                using (var g = k.OpenSubKey(rel, true))
                                {
                                    if (g == null) continue;
                                    foreach (var prof in g.GetSubKeyNames())
                                    {
                                        var appKey = rel + "\\" + prof + "\\Applications\\RastrNetMap";
                                        try
                                        {
                                            // Opened read-only just to test existence.
                                            // DeleteSubKeyTree with false does not throw if the
                                            // key is already gone.
                                            using (var app = k.OpenSubKey(appKey))
                                            {
                                                if (app != null) { k.DeleteSubKeyTree(appKey, false); res.Log.Add("Удалён реестр: " + appKey); }
                                            }
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            // nanoCAD: плагин в ProgramData
            foreach (var prog in SafeDirs(Path.Combine(ProgramData, "Nanosoft")))
            {
                // Covers every folder directly under ProgramData\Nanosoft; the result of each
                // deletion is ignored.
                TryDeleteDir(Path.Combine(prog, "plug-ins", "RastrNet"));
            }

            // Старый пользовательский autoload (RastrNet_netload.lsp в %APPDATA%) — грузил бы прежнюю сборку
            foreach (var p in new[] { Path.Combine(AppData, "RastrNet", "Map", "nanoCAD", "autoload"), Path.Combine(AppData, "nanoCAD") })
                TryDeleteDir(p);
            // Only the old .lsp file is removed from each profile's autoload folder; the folder
            // itself stays.
            foreach (var n in SafeDirs(Path.Combine(AppData, "Nanosoft")))
                TryDeleteFile(Path.Combine(n, "autoload", "RastrNet_netload.lsp"));
        }

        /// <summary>
        /// Rebuilds the bundle from scratch. If the ZIP is missing it records an error and returns
        /// before touching the existing bundle. A framework absent from the package is only logged,
        /// not treated as an error.
        /// </summary>
        private static void InstallAutoCADBundle(string setupDir, string bundleRoot, InstallResult res)
        {
            var zip = Path.Combine(setupDir, "RastrNet_AutoCAD.zip");
            if (!File.Exists(zip)) { res.Errors.Add("Не найден " + zip); return; }

            // A partial delete leaves files behind; CopyDir then overwrites the ones with matching
            // names.
            TryDeleteDir(bundleRoot);
            Directory.CreateDirectory(bundleRoot);
            var contents = Path.Combine(bundleRoot, "Contents", "Windows");
            Directory.CreateDirectory(contents);

            // A fresh GUID-named temp folder keeps extraction clear of leftovers from earlier
            // runs. The finally block removes it even when extraction throws, and the exception
            // then reaches Install's catch.
            string tmp = Path.Combine(Path.GetTempPath(), "RastrNet_acad_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            try
            {
                ZipFile.ExtractToDirectory(zip, tmp);

                // Fixed order. Each framework is taken only from its own folder, with no fallback
                // to the other one.
                foreach (var fw in new[] { "net48", "net8.0-windows" })
                {
                    // A folder qualifies only if it contains the host DLL.
                    string src = FindFrameworkDir(tmp, fw, "RastrNet_AutoCAD.dll");
                    if (src == null) { res.Log.Add("AutoCAD: пропуск " + fw + " (нет в пакете)"); continue; }
                    string dst = Path.Combine(contents, fw);
                    CopyDir(src, dst);
                    // The native DLL is put in place before PurgeJunk drops the root copy.
                    EnsureNative(dst, "x64");
                    PurgeJunk(dst);
                    EnsureTrust(dst, setupDir);
                    // Checked after PurgeJunk. A missing .cuix is recorded as an error, but the
                    // folder stays installed.
                    var cuix = Path.Combine(dst, "rastr_net.cuix");
                    if (!File.Exists(cuix))
                        res.Errors.Add("AutoCAD " + fw + ": нет rastr_net.cuix — интерфейс не загрузится");
                    var mnl = Path.Combine(setupDir, "templates", "AutoCAD.bundle", "rastr_net.mnl");
                    // The .mnl is copied only alongside an existing .cuix, and it overwrites any
                    // earlier copy.
                    if (File.Exists(mnl) && File.Exists(cuix)) File.Copy(mnl, Path.Combine(dst, "rastr_net.mnl"), true);
                    res.Log.Add("AutoCAD " + fw + " → " + dst);
                }
            }
            finally { TryDeleteDir(tmp); }

            // PackageContents из шаблона
            string tpl = Path.Combine(setupDir, "templates", "AutoCAD.bundle", "PackageContents.xml.template");
            // Lookup order: the setup directory, then the installer's own directory, then the
            // built-in default manifest.
            if (!File.Exists(tpl)) tpl = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "templates", "AutoCAD.bundle", "PackageContents.xml.template");
            string xml = File.Exists(tpl)
                ? File.ReadAllText(tpl, Encoding.UTF8)
                    .Replace("{APP_VERSION}", AppVersion)
                    .Replace("{PRODUCT_CODE}", ProductCode.ToString("B").ToUpperInvariant())
                    .Replace("{UPGRADE_CODE}", UpgradeCode.ToString("B").ToUpperInvariant())
                : BuildDefaultPackageContents();
            // The manifest is written even when no framework folder was copied.
            File.WriteAllText(Path.Combine(bundleRoot, "PackageContents.xml"), xml, new UTF8Encoding(false));
            res.Log.Add("PackageContents.xml → " + bundleRoot);
            // A case-insensitive substring check on the final text, so any mention of ".cuix"
            // passes.
            if (xml.IndexOf(".cuix", StringComparison.OrdinalIgnoreCase) < 0)
                res.Errors.Add("PackageContents.xml не содержит .cuix — проверьте шаблон");
        }

        /// <summary>
        /// Builds one Components block per framework. Each block holds the DLL and the .cuix entry,
        /// both loaded at startup, and its series range comes from the constants. The module paths
        /// match the Contents\Windows\&lt;framework&gt; layout that InstallAutoCADBundle creates.
        /// </summary>
        private static string BuildDefaultPackageContents()
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                "<ApplicationPackage SchemaVersion=\"1.0\" AutodeskProduct=\"AutoCAD\" ProductType=\"Application\" Name=\"RastrNet Map\" AppVersion=\"" + AppVersion + "\" " +
                "ProductCode=\"" + ProductCode.ToString("B") + "\" UpgradeCode=\"" + UpgradeCode.ToString("B") + "\">\r\n" +
                "  <CompanyDetails Name=\"RastrNet\" Url=\"https://vendor.example\" />\r\n" +
                "  <Components Description=\"RastrNet Map (net48)\">\r\n" +
                "    <RuntimeRequirements OS=\"Win64\" Platform=\"AutoCAD\" SeriesMin=\"" + AcadNet48Min + "\" SeriesMax=\"" + AcadNet48Max + "\" />\r\n" +
                "    <ComponentEntry AppName=\"RastrNet Map\" Version=\"" + AppVersion + "\" ModuleName=\"./Contents/Windows/net48/RastrNet_AutoCAD.dll\" LoadOnAutoCADStartup=\"True\" />\r\n" +
                "    <ComponentEntry AppName=\"RastrNet Map UI\" Version=\"" + AppVersion + "\" ModuleName=\"./Contents/Windows/net48/rastr_net.cuix\" LoadOnAutoCADStartup=\"True\" />\r\n" +
                "  </Components>\r\n" +
                "  <Components Description=\"RastrNet Map (net8)\">\r\n" +
                "    <RuntimeRequirements OS=\"Win64\" Platform=\"AutoCAD\" SeriesMin=\"" + AcadNet8Min + "\" SeriesMax=\"" + AcadNet8Max + "\" />\r\n" +
                "    <ComponentEntry AppName=\"RastrNet Map\" Version=\"" + AppVersion + "\" ModuleName=\"./Contents/Windows/net8.0-windows/RastrNet_AutoCAD.dll\" LoadOnAutoCADStartup=\"True\" />\r\n" +
                "    <ComponentEntry AppName=\"RastrNet Map UI\" Version=\"" + AppVersion + "\" ModuleName=\"./Contents/Windows/net8.0-windows/rastr_net.cuix\" LoadOnAutoCADStartup=\"True\" />\r\n" +
                "  </Components>\r\n" +
                "</ApplicationPackage>\r\n";
        }

        /// <summary>
        /// Extracts the package once, then installs each target using the framework stored on its
        /// CadInstance. A target whose framework folder is missing gets an error and is skipped;
        /// the other targets still proceed.
        /// </summary>
        private static void InstallNanoCAD(string setupDir, string nanoRoot, List<CadInstance> targets, InstallResult res)
        {
            var zip = Path.Combine(setupDir, "RastrNet_NanoCAD.zip");
            if (!File.Exists(zip)) { res.Errors.Add("Не найден " + zip); return; }

            string tmp = Path.Combine(Path.GetTempPath(), "RastrNet_nano_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            try
            {
                ZipFile.ExtractToDirectory(zip, tmp);
                // UI files shared by all targets. FindFrameworkDir skips this folder when
                // searching one level down.
                string assets = Path.Combine(tmp, "_assets");

                foreach (var inst in targets)
                {
                    string src = FindFrameworkDir(tmp, inst.Framework, "RastrNet_NanoCAD.dll");
                    if (src == null)
                    {
                        res.Errors.Add("nanoCAD " + inst.ProductName + ": в пакете нет " + inst.Framework +
                            " — пропущено (подстановка другого TFM запрещена)");
                        continue;
                    }
                    // The product name is made file-name safe, e.g. "A:B" becomes "A_B".
                    string dst = Path.Combine(nanoRoot, SafeName(inst.ProductName), inst.Framework);
                    // Only this product and framework folder is cleared, so other products' copies
                    // stay untouched.
                    TryDeleteDir(dst);
                    CopyDir(src, dst);
                    // nanoCAD expects the native DLL under x64_1, while AutoCAD expects it under
                    // x64. It is put there before PurgeJunk drops the root copy.
                    EnsureNative(dst, "x64_1");
                    PurgeJunk(dst);
                    EnsureTrust(dst, setupDir);

                    string dll = Path.Combine(dst, "RastrNet_NanoCAD.dll");
                    // Checked after PurgeJunk. Without the DLL, none of the profile config edits
                    // below are made.
                    if (!File.Exists(dll)) { res.Errors.Add("nanoCAD: не найден " + dll); continue; }
                    res.Log.Add("nanoCAD " + inst.ProductName + " → " + dst);
                    res.Log.Add("  TFM=" + inst.Framework + " (определён по рантайму хоста)");

                    // The profile lives under AppData\Nanosoft\<product>; its folder is created if
                    // absent.
                    string cfgDir = NanoConfigDir(inst.ProductName);
                    Directory.CreateDirectory(cfgDir);
                    WriteNAppIni(cfgDir, dll, res);

                    // The DLL is registered first, then the UI files are copied, then the include
                    // line is added, which refers to the copied Rastr_Net.cfg.
                    InstallNanoUi(assets, cfgDir, res);
                    AddInclude(Path.Combine(cfgDir, "userdata.cfg"), "#include \"Rastr_Net.cfg\"");
                    res.Log.Add("nanoCAD Config: " + cfgDir);
                }
            }
            finally { TryDeleteDir(tmp); }
        }

        /// <summary>
        /// Copies three UI files into the profile config folder. A missing assets folder, a missing
        /// file or a failed copy is only logged, never added to Errors.
        /// </summary>
        private static void InstallNanoUi(string assets, string cfgDir, InstallResult res)
        {
            if (!Directory.Exists(assets)) { res.Log.Add("assets\\nanoCAD отсутствует — меню/лента не установлены (плагин работает)"); return; }
            foreach (var f in new[] { "Rastr_Net.cfg", "Rastr_Net.cuix", "Rastr_Net_IconCollection.dll" })
            {
                var s = Path.Combine(assets, f);
                if (!File.Exists(s)) { res.Log.Add("assets: нет " + f); continue; }
                // The old file is deleted first; if that fails, the overwriting copy below still
                // runs.
                TryDeleteFile(Path.Combine(cfgDir, f));
                try { File.Copy(s, Path.Combine(cfgDir, f), true); }
                catch (Exception ex) { res.Log.Add(f + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// Reads and writes the file with the same Encoding.Default. Every line that names the DLL
        /// or the install path is removed, then the new path goes right after the section header,
        /// so repeated runs leave one entry. Example: lines ["[General]","x=1"] have no section, so
        /// "" and the header are appended (nm=3) and the path goes in at index 4.
        /// </summary>
        private static void WriteNAppIni(string cfgDir, string dllPath, InstallResult res)
        {
            var ini = Path.Combine(cfgDir, "nApp.ini");
            var enc = Encoding.Default; // ANSI
            var lines = File.Exists(ini)
                ? File.ReadAllLines(ini, enc).ToList()
                : new List<string>();

            // снять любые наши записи (чужие пути, устаревшие имена)
            lines.RemoveAll(l => l.IndexOf("RastrNet_NanoCAD", StringComparison.OrdinalIgnoreCase) >= 0
                              || l.IndexOf(@"\RastrNet\Map\nanoCAD\", StringComparison.OrdinalIgnoreCase) >= 0);

            // The header is matched after trimming and ignoring case.
            int nm = lines.FindIndex(l => l.Trim().Equals(@"[\NetModules]", StringComparison.OrdinalIgnoreCase));
            if (nm < 0)
            {
                // A blank separator line is added unless the file is empty or already ends with a
                // blank line.
                if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length > 0) lines.Add("");
                lines.Add(@"[\NetModules]"); nm = lines.Count - 1;
            }
            lines.Insert(nm + 1, dllPath);
            File.WriteAllLines(ini, lines, enc);
            res.Log.Add(@"nApp.ini [\NetModules] += " + dllPath);
        }

        /// <summary>
        /// Appends the line once. The ASCII decoding is only used to detect an existing copy.
        /// Appending raw bytes keeps all existing content byte-identical. Example: "a\r\nb" lacks a
        /// final newline, so "\r\n" + line + "\r\n" is appended. A missing file is created holding
        /// only the line.
        /// </summary>
        private static void AddInclude(string file, string line)
        {
            byte[] raw = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
            string text = Encoding.ASCII.GetString(raw);
            if (text.IndexOf(line, StringComparison.OrdinalIgnoreCase) >= 0) return;
            string pre = raw.Length > 0 && !text.EndsWith("\n") ? "\r\n" : "";
            var payload = Encoding.ASCII.GetBytes(pre + line + "\r\n");
            using (var fs = new FileStream(file, FileMode.Append, FileAccess.Write))
                fs.Write(payload, 0, payload.Length);
        }

        /// <summary>
        /// Drops every line whose ASCII text contains the marker, ignoring case. The other lines
        /// are kept byte for byte with their endings. The file is rewritten even when nothing
        /// matched.
        /// </summary>
        private static void RemoveInclude(string file, string marker)
        {
            if (!File.Exists(file)) return;
            var kept = new List<byte>();
            foreach (var ln in SplitLines(File.ReadAllBytes(file)))
            {
                if (Encoding.ASCII.GetString(ln).IndexOf(marker, StringComparison.OrdinalIgnoreCase) < 0) kept.AddRange(ln);
            }
            File.WriteAllBytes(file, kept.ToArray());
        }

        /// <summary>
        /// Splits on the LF byte and keeps the LF, and any CR before it, in its segment, so joining
        /// the segments reproduces the input. Example: "a\r\nb" yields "a\r\n" and then "b". Empty
        /// input yields nothing.
        /// </summary>
        private static IEnumerable<byte[]> SplitLines(byte[] data)
        {
            int start = 0;
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == 0x0A)
                {
                    var seg = new byte[i - start + 1];
                    Array.Copy(data, start, seg, 0, seg.Length);
                    yield return seg;
                    start = i + 1;
                }
            }
            if (start < data.Length)
            {
                var rest = new byte[data.Length - start];
                Array.Copy(data, start, rest, 0, rest.Length);
                yield return rest;
            }
        }

        /// <summary>
        /// Has no top-level catch, unlike Install. The order is: ARP unregistration, deletion of
        /// both bundles and the Map folder, legacy cleanup, cleanup of every nanoCAD profile
        /// config, plug-in folders, optional license folders, then self-deletion.
        /// </summary>
        public static InstallResult Uninstall(bool removeLicense = false)
        {
            var res = new InstallResult();
            res.Log.Add("User: " + Environment.UserName + "   APPDATA: " + AppData);
            ArpRegistration.Unregister(res);

            // Only an existing folder that cannot be removed is an error; the message suggests the
            // CAD host holds it open.
            foreach (var p in new[] { UserBundle, MachineBundle, Path.Combine(AppData, "RastrNet", "Map") })
            {
                if (Directory.Exists(p))
                {
                    if (TryDeleteDir(p)) res.Log.Add("Удалено: " + p);
                    else res.Errors.Add("Не удалено (закройте САПР): " + p);
                }
            }

            RemoveLegacyAutoload(res);

            // nanoCAD config
            foreach (var root in SafeDirs(Path.Combine(AppData, "Nanosoft")))
            {
                // "Config" is preferred; a profile that has neither spelling is skipped.
                string cfg = Path.Combine(root, "Config");
                if (!Directory.Exists(cfg)) cfg = Path.Combine(root, "config");
                if (!Directory.Exists(cfg)) continue;
                // Also removes .mnr files in both casings, which Install never copies.
                foreach (var f in new[] { "Rastr_Net.cfg", "Rastr_Net.cuix", "Rastr_Net_IconCollection.dll", "rastr_net.mnr", "Rastr_Net.mnr" })
                    TryDeleteFile(Path.Combine(cfg, f));
                TryDeleteDir(Path.Combine(cfg, "Rastr_Net_IconCollection"));

                var nAppIni = Path.Combine(cfg, "nApp.ini");
                if (File.Exists(nAppIni))
                {
                    var enc = Encoding.Default;
                    var lines = File.ReadAllLines(nAppIni, enc).ToList();
                    int before = lines.Count;
                    // Same filter as WriteNAppIni. The file is rewritten only when a line was
                    // actually removed.
                    lines.RemoveAll(l => l.IndexOf("RastrNet_NanoCAD", StringComparison.OrdinalIgnoreCase) >= 0
                                      || l.IndexOf(@"\RastrNet\Map\nanoCAD\", StringComparison.OrdinalIgnoreCase) >= 0);
                    if (lines.Count != before) { File.WriteAllLines(nAppIni, lines, enc); res.Log.Add("nApp.ini очищен: " + nAppIni); }
                }
                RemoveInclude(Path.Combine(cfg, "userdata.cfg"), "Rastr_Net.cfg");
                CleanRibbonXml(cfg, res);
                res.Log.Add("Config очищен: " + cfg);
            }
            foreach (var progRoot in new[] { Path.Combine(ProgramData, "Nanosoft"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Nanosoft") })
                foreach (var root in SafeDirs(progRoot))
                    if (TryDeleteDir(Path.Combine(root, "plug-ins", "RastrNet"))) res.Log.Add("Удалено: " + Path.Combine(root, "plug-ins", "RastrNet"));

            // License folders are removed only on request.
            if (removeLicense)
                foreach (var d in new[] { @"Rastr_net_Acad", @"Rastr_net_Nano" })
                    TryDeleteDir(Path.Combine(AppData, d));

            // Called last, after every file operation.
            ArpRegistration.ScheduleSelfDelete();
            res.Log.Add("Деинсталляция завершена.");
            return res;
        }

        /// <summary>
        /// Masks that PurgeJunk applies to the top level of each framework folder only; subfolders
        /// get a narrower extension list.
        /// </summary>
        private static readonly string[] JunkFiles = {
            "*.pdb", "*.log", "*.mnr", "*.bak", "*.zip", "*.exp", "*.lib", "*.bak.cuix", "*.cuix.bak",
            "RastrNet_AutoCAD48.*", "RastrNet_NanoCAD48.*", "RastrNet.ToolbarIcons.dll"
        };

        /// <summary>Удалить узлы RastrNet из файлов ленты nanoCAD; перед изменением файла
        /// создаётся копия *.rastrnet.bak.</summary>
        private static void CleanRibbonXml(string cfg, InstallResult res)
        {
            // Each of the three ribbon files is handled on its own. A file that fails to load or
            // save is logged and the loop moves to the next one.
            foreach (var f in new[] { "RibbonCmds.xml", "RibbonTabsAndPanels.xml", "RibbonWS.xml" })
            {
                var path = Path.Combine(cfg, f);
                if (!File.Exists(path)) continue;
                try
                {
                    var doc = new XmlDocument();
                    doc.Load(path);
                    var doomed = new List<XmlNode>();
                    CollectRastr(doc.DocumentElement, doomed);
                    // With no match, no backup is made and the file is not rewritten.
                    if (doomed.Count == 0) continue;
                    File.Copy(path, path + ".rastrnet.bak", true);
                    // Removal happens after collection, because removing nodes during the walk
                    // would change the ChildNodes being enumerated.
                    foreach (var n in doomed) n.ParentNode?.RemoveChild(n);
                    doc.Save(path);
                    res.Log.Add(f + ": удалено узлов " + doomed.Count);
                }
                catch (Exception ex) { res.Log.Add(f + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// Walks depth first. A node with an attribute containing any of the three substrings is
        /// taken whole and its children are not visited, so a nested match is never listed twice.
        /// Example: Cmd="Rstr_Nspd" matches on "Rstr_".
        /// </summary>
        private static void CollectRastr(XmlNode node, List<XmlNode> doomed)
        {
            if (node == null) return;
            if (node.Attributes != null)
                foreach (XmlAttribute a in node.Attributes)
                    if (a.Value.IndexOf("Rastr_Net", StringComparison.OrdinalIgnoreCase) >= 0
                        || a.Value.IndexOf("RastrNet", StringComparison.OrdinalIgnoreCase) >= 0
                        || a.Value.IndexOf("Rstr_", StringComparison.OrdinalIgnoreCase) >= 0)
                    { doomed.Add(node); return; }
            foreach (XmlNode c in node.ChildNodes) CollectRastr(c, doomed);
        }

        /// <summary>
        /// Returns "config" only when that alone exists; otherwise it returns "Config", even if
        /// neither exists yet.
        /// </summary>
        private static string NanoConfigDir(string product)
        {
            // предпочитаем уже существующий каталог (Config / config)
            string upper = Path.Combine(AppData, "Nanosoft", product, "Config");
            string lower = Path.Combine(AppData, "Nanosoft", product, "config");
            if (Directory.Exists(lower) && !Directory.Exists(upper)) return lower;
            return upper;
        }

        /// <summary>
        /// Tries root\fw, then &lt;sub&gt;\fw one level down, skipping _assets. It returns the
        /// first folder containing the host DLL, in GetDirectories order, or null.
        /// </summary>
        private static string FindFrameworkDir(string root, string fw, string hostDll)
        {
            Func<string, bool> ok = (string x) => Directory.Exists(x) && File.Exists(Path.Combine(x, hostDll));
            string direct = Path.Combine(root, fw);
            if (ok(direct)) return direct;
            // некоторые сборки кладут содержимое в подпапку
            foreach (var sub in SafeDirs(root))
            {
                if (Path.GetFileName(sub).Equals("_assets", StringComparison.OrdinalIgnoreCase)) continue;
                var nested = Path.Combine(sub, fw);
                if (ok(nested)) return nested;
            }
            return null;
        }

        /// <summary>RastrNetC64.dll должна лежать в указанной подпапке; при отсутствии копируется из x64, x64_1 или корня.</summary>
        private static void EnsureNative(string dir, string folder)
        {
            // An existing file in the target subfolder is left alone. Otherwise the first copy
            // found in x64, x64_1 or the root is used. Example: nanoCAD with only
            // x64\RastrNetC64.dll gets a copy in x64_1.
            var native = Path.Combine(dir, folder, "RastrNetC64.dll");
            if (File.Exists(native)) return;
            foreach (var f in new[] { "x64", "x64_1", "" })
            {
                var s = string.IsNullOrEmpty(f) ? Path.Combine(dir, "RastrNetC64.dll") : Path.Combine(dir, f, "RastrNetC64.dll");
                if (File.Exists(s)) { Directory.CreateDirectory(Path.GetDirectoryName(native)); File.Copy(s, native, true); return; }
            }
        }

        /// <summary>
        /// Skipped when Trust already holds a .crt. Otherwise the first existing source folder
        /// wins, even if it holds no certificates, and only certificate extensions are copied. Copy
        /// failures are ignored.
        /// </summary>
        private static void EnsureTrust(string dstDir, string setupDir)
        {
            var trust = Path.Combine(dstDir, "Trust");
            if (Directory.Exists(trust) && SafeFiles(trust, "*.crt").Any()) return;
            foreach (var src in new[] { Path.Combine(setupDir, "Trust"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Trust"), Path.Combine(setupDir, "assets", "Trust") })
            {
                if (Directory.Exists(src))
                {
                    Directory.CreateDirectory(trust);
                    foreach (var f in Directory.GetFiles(src))
                    {
                        var ext = Path.GetExtension(f).ToLowerInvariant();
                        if (ext == ".crt" || ext == ".cer" || ext == ".pem" || ext == ".der")
                            try { File.Copy(f, Path.Combine(trust, Path.GetFileName(f)), true); } catch { }
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Must run after EnsureNative, because it deletes the root copies of the native DLLs. In
        /// x64 and x64_1 it removes only .exp, .lib and .pdb files.
        /// </summary>
        private static void PurgeJunk(string dir)
        {
            if (!Directory.Exists(dir)) return;
            TryDeleteDir(Path.Combine(dir, "logs"));
            TryDeleteDir(Path.Combine(dir, "x32"));
            foreach (var mask in JunkFiles)
                foreach (var f in SafeFiles(dir, mask)) TryDeleteFile(f);
            foreach (var orphan in new[] { "RastrNetC.dll", "RastrNetC64.dll" })
                TryDeleteFile(Path.Combine(dir, orphan));
            foreach (var sub in new[] { "x64", "x64_1" })
                foreach (var f in SafeFiles(Path.Combine(dir, sub), "*.*"))
                    if (new[] { ".exp", ".lib", ".pdb" }.Contains(Path.GetExtension(f).ToLowerInvariant())) TryDeleteFile(f);
        }

        /// <summary>
        /// Recursive and overwriting. Files already in dst that are absent from src stay.
        /// </summary>
        private static void CopyDir(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (var f in Directory.GetFiles(src))
                File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
            foreach (var sub in Directory.GetDirectories(src))
                CopyDir(sub, Path.Combine(dst, Path.GetFileName(sub)));
        }

        /// <summary>
        /// Only immediate subfolders are returned; a missing root or a listing failure gives an
        /// empty result.
        /// </summary>
        private static IEnumerable<string> SafeDirs(string root)
        {
            if (!Directory.Exists(root)) return new string[0];
            try { return Directory.GetDirectories(root); } catch { return new string[0]; }
        }

        private static IEnumerable<string> SafeFiles(string dir, string mask)
        {
            if (!Directory.Exists(dir)) return new string[0];
            try { return Directory.GetFiles(dir, mask); } catch { return new string[0]; }
        }

        /// <summary>
        /// Returns true when the folder is absent or fully deleted. If the recursive delete fails,
        /// it removes what files it can and returns true only if no entry remains. Empty subfolders
        /// count as entries, and in that fallback the empty top folder itself stays.
        /// </summary>
        private static bool TryDeleteDir(string p)
        {
            if (!Directory.Exists(p)) return true;
            try { Directory.Delete(p, true); return true; }
            catch
            {
                try
                {
                    foreach (var f in Directory.GetFiles(p, "*", SearchOption.AllDirectories)) TryDeleteFile(f);
                    return !Directory.EnumerateFileSystemEntries(p, "*", SearchOption.AllDirectories).Any();
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Also returns true when the file did not exist.
        /// </summary>
        private static bool TryDeleteFile(string p)
        {
            try { if (File.Exists(p)) File.Delete(p); return true; } catch { return false; }
        }

        /// <summary>
        /// Replaces each character that is invalid in file names with '_'.
        /// </summary>
        private static string SafeName(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s;
        }
    }
}
