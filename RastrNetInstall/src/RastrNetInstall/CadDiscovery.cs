using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RastrNetInstall
{
    /// <summary>Поиск установленных AutoCAD (реестр HKLM) и nanoCAD (профили в %APPDATA%\Nanosoft).</summary>
    public static class CadDiscovery
    {
        public static List<CadInstance> FindAll()
        {
            var list = new List<CadInstance>();
            FindAutoCAD(list);
            FindNanoCAD(list);
            return list;
        }

        private static void FindAutoCAD(List<CadInstance> list)
        {
            // SOFTWARE\Autodesk\AutoCAD\R24.1\ACAD-5101:409 { ProductName, Location }
            // Имена сравниваются без учёта регистра: реестр Mono возвращает их в нижнем регистре.
            Version min48 = Series(InstallService.AcadNet48Min), min8 = Series(InstallService.AcadNet8Min), max8 = Series(InstallService.AcadNet8Max);
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Autodesk\AutoCAD"))
                {
                    if (k == null) return;
                    foreach (var rel in k.GetSubKeyNames())
                    {
                        var v = Series(rel);
                        if (v == null) continue;
                        using (var g = k.OpenSubKey(rel))
                        {
                            if (g == null) continue;
                            foreach (var prof in g.GetSubKeyNames().Where(p => p.StartsWith("ACAD-", StringComparison.OrdinalIgnoreCase)))
                            {
                                using (var p = g.OpenSubKey(prof))
                                {
                                    var name = p?.GetValue("ProductName") as string;
                                    var loc = p?.GetValue("Location") as string;
                                    // Ключи остаются после удаления AutoCAD: берём только версии с существующей папкой.
                                    if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(loc) || !Directory.Exists(loc)) continue;
                                    list.Add(new CadInstance
                                    {
                                        Kind = CadKind.AutoCAD,
                                        ProductName = name,
                                        Framework = v >= min8 ? "net8.0-windows" : "net48",
                                        Selected = v >= min48 && v <= max8
                                    });
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        private static void FindNanoCAD(List<CadInstance> list)
        {
            // %APPDATA%\Nanosoft\nanoCAD x64 23.1 — имя папки служит ProductName (по нему InstallService находит Config).
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Nanosoft");
            if (!Directory.Exists(root)) return;
            foreach (var dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                var name = Path.GetFileName(dir);
                var m = Regex.Match(name, @"(\d+)\.\d+");
                if (name.IndexOf("nanocad", StringComparison.OrdinalIgnoreCase) < 0 || !m.Success) continue;
                // nanoCAD 25 и новее работает на .NET 8, прежние версии — на .NET Framework 4.8.
                list.Add(new CadInstance
                {
                    Kind = CadKind.NanoCAD,
                    ProductName = name,
                    Framework = int.Parse(m.Groups[1].Value) >= 25 ? "net8.0-windows" : "net48",
                    Selected = true
                });
            }
        }

        /// <summary>"R24.1" → 24.1; иное имя → null.</summary>
        private static Version Series(string rel)
        {
            Version v;
            return rel.Length > 1 && (rel[0] == 'R' || rel[0] == 'r') && Version.TryParse(rel.Substring(1), out v) ? v : null;
        }
    }
}
