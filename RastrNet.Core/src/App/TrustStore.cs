/*
 * Loads root certificates once, lazily, from embedded resources and from a Trust folder next to
 * the assembly, and uses them to check TLS server certificates. ValidateServerCertificate turns
 * the handshake's policy errors into early accept or reject decisions. It then passes copies of
 * the leaf and the presented chain to ValidateChain. ValidateChain rebuilds the chain with the
 * loaded roots as an extra store and rejects on any element status it does not tolerate. Every
 * public entry point calls Ensure first, so the roots and the load report are filled on first use.
 * They are filled again only after Reset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace App
{
    /// <summary>
    /// Корневые сертификаты грузятся из вшитых ресурсов (*.Trust.*) и из папки Trust рядом со сборкой.
    /// Проверка цепочки — без обхода несовпадения имени и прочих ошибок. Импорт во Windows-хранилище НЕ делается.
    /// </summary>
    public static class TrustStore
    {
        /// <summary>
        /// Null means not loaded yet. Ensure replaces it with an array, which may be empty if
        /// nothing parsed. Reset sets it back to null.
        /// </summary>
        private static X509Certificate2[] _roots = null;
        /// <summary>
        /// Human-readable load report. It is built by Ensure from per-source counts and errors, and
        /// returned by Status and GetDiagnostics.
        /// </summary>
        private static string _loadInfo = "(не инициализировано)";
        /// <summary>
        /// Guards loading and Reset, so concurrent first calls load the roots only once.
        /// </summary>
        private static readonly object _lock = new object();

        public static string Status
        {
            get { Ensure(); return _loadInfo; }
        }

        public static bool HasRoots
        {
            get { Ensure(); return _roots.Length != 0; }
        }

        /// <summary>
        /// After this, the next Status, HasRoots, ValidateChain or GetDiagnostics call reloads from
        /// resources and the folder. This picks up files added since the last load.
        /// </summary>
        public static void Reset()
        {
            lock (_lock)
            {
                _roots = null;
                _loadInfo = "(сброшено)";
            }
        }

        /// <summary>
        /// Does nothing once _roots is set. Otherwise it collects certificates from resources, then
        /// from the folder, into one deduplicated list. Errors are recorded in the report instead
        /// of thrown.
        /// </summary>
        private static void Ensure()
        {
            lock (_lock)
            {
                if (_roots != null)
                {
                    return;
                }

                List<X509Certificate2> acc = new List<X509Certificate2>();
                StringBuilder info = new StringBuilder();

                Assembly asm = typeof(TrustStore).Assembly;
                string[] names;
                // If the resource list cannot be read, no resources are tried.
                try { names = asm.GetManifestResourceNames(); } catch { names = new string[0]; }

                // The match is a case-insensitive substring anywhere in the name. For example,
                // "X.Trust.root.cer" matches, but "X.TrustRoot.cer" does not.
                string[] trustResources = names.Where(n => n.IndexOf(".Trust.", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
                foreach (string rn in trustResources)
                {
                    try
                    {
                        using (Stream s = asm.GetManifestResourceStream(rn))
                        {
                            if (s == null)
                            {
                                continue;
                            }
                            using (MemoryStream ms = new MemoryStream())
                            {
                                s.CopyTo(ms);
                                // The count is only newly added certificates. A resource whose
                                // certificates were already loaded reports +0.
                                int added = AddFromBytes(acc, ms.ToArray());
                                info.Append("res " + rn + ":+" + added + "; ");
                            }
                        }
                    }
                    catch (Exception rex)
                    {
                        // A failing resource is logged in the report, and the loop moves on to the
                        // next one.
                        info.Append("res " + rn + ":ERR " + rex.Message + "; ");
                    }
                }

                if (trustResources.Length == 0)
                {
                    info.Append("РЕСУРСОВ Trust.* НЕТ (проверь EmbeddedResource+LogicalName в csproj); ");
                }

                // файлы в папке Trust рядом со сборкой
                try
                {
                    string dir = Path.GetDirectoryName(asm.Location) ?? ".";
                    string trustDir = Path.Combine(dir, "Trust");
                    if (Directory.Exists(trustDir))
                    {
                        foreach (string f in Directory.GetFiles(trustDir))
                        {
                            string ext = Path.GetExtension(f).ToLowerInvariant();
                            // Only these four extensions are read. Other files in the folder are
                            // ignored without a report entry.
                            if (ext != ".crt" && ext != ".cer" && ext != ".pem" && ext != ".der")
                            {
                                continue;
                            }
                            try
                            {
                                int added = AddFromBytes(acc, File.ReadAllBytes(f));
                                info.Append("file " + Path.GetFileName(f) + ":+" + added + "; ");
                            }
                            catch (Exception fex)
                            {
                                info.Append("file " + Path.GetFileName(f) + ":ERR " + fex.Message + "; ");
                            }
                        }
                    }
                    else
                    {
                        info.Append("папки Trust\\ рядом с плагином нет; ");
                    }
                }
                catch
                {
                }

                // Assigned even when empty, so a source that yields nothing is not retried until
                // Reset.
                _roots = acc.ToArray();
                _loadInfo = "корней=" + _roots.Length + ": " + info;
                try { Logger.Write("[Trust] " + _loadInfo); } catch { }
                foreach (X509Certificate2 r in _roots)
                {
                    try { Logger.Write("[Trust] корень: " + r.Subject + " thumb=" + r.Thumbprint); } catch { }
                }
            }
        }

        /// <summary>
        /// Вытаскивает из блоба все <c>-----BEGIN CERTIFICATE----- … -----END CERTIFICATE-----</c>
        /// и добавляет в список. Множество сертификатов в одном .cer собираются отдельно.
        /// </summary>
        private static int AddFromBytes(List<X509Certificate2> acc, byte[] data)
        {
            // Returns how many certificates this blob added to acc, not counting ones already
            // present.
            int count = 0;
            try
            {
                // Bytes above 127 decode to '?', so binary DER data normally contains no markers
                // and the loop ends at once.
                string txt = Encoding.ASCII.GetString(data);
                int pos = 0;
                while (true)
                {
                    int begin = txt.IndexOf("-----BEGIN CERTIFICATE-----", pos, StringComparison.Ordinal);
                    if (begin < 0) break;
                    // The END marker is searched from the BEGIN position, so each block pairs with
                    // the next END after it.
                    int end = txt.IndexOf("-----END CERTIFICATE-----", begin, StringComparison.Ordinal);
                    if (end < 0) break;
                    string block = txt.Substring(begin + "-----BEGIN CERTIFICATE-----".Length,
                                                 end - (begin + "-----BEGIN CERTIFICATE-----".Length));
                    block = block.Replace("\r", "").Replace("\n", "").Trim();
                    // The scan position moves past this block before parsing, so a bad block is
                    // skipped and does not stall the loop.
                    pos = end + "-----END CERTIFICATE-----".Length;
                    try
                    {
                        var raw = Convert.FromBase64String(block);
                        var cert = new X509Certificate2(raw);
                        // Thumbprints are compared case-insensitively, so the same certificate
                        // from a resource and a file is stored once.
                        if (!acc.Any(c => string.Equals(c.Thumbprint, cert.Thumbprint, StringComparison.OrdinalIgnoreCase)))
                        { acc.Add(cert); count++; }
                    }
                    catch
                    {
                    }
                }
            }
            catch { }

            // если PEM не распарсился — возможно это чистый binary DER
            if (count == 0)
            {
                try
                {
                    var cert = new X509Certificate2(data);
                    if (!acc.Any(c => string.Equals(c.Thumbprint, cert.Thumbprint, StringComparison.OrdinalIgnoreCase)))
                    { acc.Add(cert); count++; }
                }
                catch { }
            }
            return count;
        }

        /// <summary>
        /// Проверка серверного сертификата. Несовпадение имени хоста и отсутствие сертификата — отказ.
        /// </summary>
        public static bool ValidateServerCertificate(HttpRequestMessage request,
                                                     X509Certificate2 cert,
                                                     X509Chain chain,
                                                     SslPolicyErrors errors)
        {
            // With no policy errors from the platform, the certificate is accepted without the
            // extra chain check below.
            if (errors == SslPolicyErrors.None)
            {
                return true;
            }

            if (cert == null)
            {
                return false;
            }

            // A missing certificate is rejected even when other error flags are set too.
            if ((errors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
            {
                return false;
            }

            // имя: отказ вместо обхода несовпадения
            if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
            {
                try { Logger.Write("[Trust] отказ: несовпадение имени хоста"); } catch { }
                return false;
            }

            string host = "";
            try
            {
                // An empty host makes ValidateChain skip its own name check.
                host = request?.RequestUri?.Host ?? "";
            }
            catch { }

            // копии сертификатов построенной цепочки — как дополнительное хранилище
            List<X509Certificate2> ext = new List<X509Certificate2>();
            try
            {
                if (chain != null)
                {
                    foreach (var el in chain.ChainElements)
                    {
                        // Each presented chain element is copied from its raw bytes and offered as
                        // an extra store for the rebuild.
                        ext.Add(new X509Certificate2(el.Certificate.RawData));
                    }
                }
            }
            catch { }

            X509Certificate2 leaf = new X509Certificate2(cert.RawData);

            // Reached only for chain errors, because the None, missing-certificate and
            // name-mismatch cases have already returned.
            return ValidateChain(leaf, ext.ToArray(), host);
        }

        /// <summary>
        /// Returns true only if the name matches (when a host is given), a chain builds, and every
        /// element status is tolerated. Any exception gives false.
        /// </summary>
        public static bool ValidateChain(X509Certificate2 cert, X509Certificate2[] extraStore, string host)
        {
            if (cert == null)
            {
                return false;
            }

            // Must run before _roots is read below, since _roots is null until loaded.
            Ensure();

            try
            {
                // отказ имени — даже до построения цепочки
                if (!string.IsNullOrEmpty(host) && !NameMatches(cert, host))
                {
                    Logger.Write("[Trust] отказ: имя сертификата не совпадает с " + host);
                    return false;
                }

                var chain = new X509Chain();
                try
                {
                    // Revocation is not checked, so revocation-related statuses are not expected.
                    // Those statuses are skipped below anyway.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(5);
                    // This flag lets Build finish with an unknown root, so the result of Build is
                    // ignored. The per-element statuses are examined instead.
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                    if (extraStore != null)
                    {
                        foreach (var e in extraStore)
                        {
                            if (e != null)
                            {
                                chain.ChainPolicy.ExtraStore.Add(e);
                            }
                        }
                    }
                    // Adding the loaded roots lets Build reach one of them as the chain top, even
                    // though they are not in the OS store.
                    foreach (var root in _roots)
                    {
                        chain.ChainPolicy.ExtraStore.Add(root);
                    }

                    chain.Build(cert);
                    if (chain.ChainElements.Count == 0)
                    {
                        Logger.Write("[Trust] отказ: цепочка не построена");
                        return false;
                    }

                    // The last element is the chain's top. If its thumbprint is one of the loaded
                    // roots, the untrusted-root exceptions below apply.
                    int topIdx = chain.ChainElements.Count - 1;
                    X509Certificate2 topCert = chain.ChainElements[topIdx].Certificate;
                    bool usedCryptoPro = _roots.Any(r => string.Equals(r.Thumbprint, topCert.Thumbprint, StringComparison.OrdinalIgnoreCase));

                    for (int i = 0; i < chain.ChainElements.Count; i++)
                    {
                        var el = chain.ChainElements[i];
                        bool onTop = string.Equals(el.Certificate.Thumbprint, topCert.Thumbprint, StringComparison.OrdinalIgnoreCase);
                        foreach (var status in el.ChainElementStatus)
                        {
                            var flags = status.Status;
                            if (flags == X509ChainStatusFlags.NoError)
                            {
                                continue;
                            }
                            // UntrustedRoot or PartialChain are tolerated only on an element with
                            // the top's thumbprint, and only when that top is a loaded root. On
                            // any other chain these statuses reject.
                            if (onTop && usedCryptoPro &&
                                (flags == X509ChainStatusFlags.UntrustedRoot ||
                                 flags == X509ChainStatusFlags.PartialChain))
                            {
                                continue;
                            }
                            // Revocation-unknown and offline statuses are tolerated on every
                            // element.
                            if (flags == X509ChainStatusFlags.RevocationStatusUnknown ||
                                flags == X509ChainStatusFlags.OfflineRevocation)
                            {
                                continue;
                            }
                            Logger.Write("[Trust] отказ: " + el.Certificate.Subject + " → " + flags);
                            return false; // expired, time, not-valid-for-usage — не обходим
                        }
                    }

                    // The log message distinguishes acceptance through a loaded root from
                    // acceptance with no tolerated root status.
                    Logger.Write(usedCryptoPro
                        ? "[Trust] принято по встроенному корню: " + cert.Subject
                        : "[Trust] принято по хранилищу ОС: " + cert.Subject);
                    return true;
                }
                finally
                {
                    chain.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Failures while building or inspecting the chain reject the certificate instead
                // of propagating.
                Logger.Write("[Trust] ValidateChain EX: " + ex.Message);
                return false;
            }
        }

        private static bool NameMatches(X509Certificate2 cert, string host)
        {
            try
            {
                var dns = cert.GetNameInfo(X509NameType.DnsName, false);
                if (HostMatch(dns ?? "", host)) return true;

                foreach (var ext in cert.Extensions)
                {
                    if (ext.Oid?.Value != "2.5.29.17") continue;
                    // The extension's formatted text is split on line breaks, commas and
                    // semicolons. Text after the first '=' is taken as the value, for example "DNS
                    // Name=a.example.com" gives "a.example.com".
                    var lines = (ext.Format(true) ?? "").Split(new[] { '\n', '\r', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var line in lines)
                    {
                        var eq = line.IndexOf('=');
                        string v = (eq >= 0 ? line.Substring(eq + 1) : line).Trim();
                        if (HostMatch(v, host)) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Exact matching is case-insensitive. A "*." pattern matches exactly one extra leftmost
        /// label. Empty input never matches.
        /// </summary>
        private static bool HostMatch(string pattern, string host)
        {
            if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(host)) return false;
            pattern = pattern.Trim();
            host = host.Trim();
            if (string.Equals(pattern, host, StringComparison.OrdinalIgnoreCase)) return true;
            if (pattern.StartsWith("*.", StringComparison.Ordinal))
            {
                var rest = pattern.Substring(1); // ".example.com"
                // The first dot must be where rest begins. Take "*.example.com", so rest is
                // ".example.com" (12 characters). "a.example.com" (13) has its first dot at 1 =
                // 13−12, so it matches. "a.b.example.com" (15) has its first dot at 1 ≠ 3, so it
                // fails. "example.com" fails EndsWith.
                return host.EndsWith(rest, StringComparison.OrdinalIgnoreCase) &&
                       host.IndexOf('.') == host.Length - rest.Length;
            }
            return false;
        }

        /// <summary>
        /// Builds a multi-line report: the load summary, each root with subject, thumbprint and
        /// expiry, the Trust folder contents, and all manifest resource names.
        /// </summary>
        public static string GetDiagnostics()
        {
            Ensure();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("LoadInfo: " + _loadInfo);
            sb.AppendLine("HasRoots: " + (_roots.Length != 0));
            foreach (var r in _roots)
            {
                sb.AppendLine("  " + r.Subject + "  thumb=" + r.Thumbprint + "  до " + r.NotAfter.ToString("dd.MM.yyyy"));
            }
            try
            {
                string dir = Path.GetDirectoryName(typeof(TrustStore).Assembly.Location) ?? ".";
                sb.AppendLine("pluginDir: " + dir);
                string trust = Path.Combine(dir, "Trust");
                sb.AppendLine("Trust dir: " + trust + " exists=" + Directory.Exists(trust));
                if (Directory.Exists(trust))
                {
                    foreach (string f in Directory.GetFiles(trust))
                    {
                        // Lists every file with its size, including extensions that Ensure skips,
                        // which helps explain a +0 or a missing entry in the load report.
                        sb.AppendLine("  " + Path.GetFileName(f) + "  " + new FileInfo(f).Length + " bytes");
                    }
                }
                sb.AppendLine("ресурсы сборки:");
                foreach (string n in typeof(TrustStore).Assembly.GetManifestResourceNames())
                {
                    sb.AppendLine("  " + n);
                }
            }
            catch (Exception ex)
            {
                // A failure while listing the folder or resources ends the report at that point
                // with the exception message. The roots section above is still returned.
                sb.AppendLine("EX: " + ex.Message);
            }
            return sb.ToString();
        }
    }
}
