// Stand-in for the outside servers the plugins call: NSPD WMS (/api/aeggis/v4/{layer}/wms), FGIS LK WMS
// (/map/geo/geoserver/wms), the XYZ tile servers of the catalogue (Google /vt/..., Yandex /tiles?...,
// NSPD ЕЭКО /cgk/map/{id}/tms/{z}/{x}/{y}, FGIS LK ЕЭКО /plk/mapproxy/wmts/{layer}/{set}/{z}/{x}/{y}) and the
// OpenAI-style AI chat service ({endpoint}/chat/completions, {endpoint}/models).
// Usage: mono services.exe <port> [api-key]; the key may also come from SERVICES_API_KEY, default "sk-test".
// Listens on 127.0.0.1 only; every answer is computed from the request.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Services
{
    static class Program
    {
        public static string ApiKey = "sk-test";

        static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: mono services.exe <port> [api-key]   (key also from SERVICES_API_KEY, default sk-test)");
                return 2;
            }
            ApiKey = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("SERVICES_API_KEY") ?? ApiKey;
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"services listening on http://127.0.0.1:{port}/ (AI key: {ApiKey})");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        static void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string path = req.Url.AbsolutePath;
            int status;
            try
            {
                Dictionary<string, string> q = Params(req.RawUrl);
                Match m;
                // Requests are routed by path alone, whatever the HTTP method; the real chat
                // service accepts only POST on /chat/completions.
                if (path.EndsWith("/chat/completions", StringComparison.Ordinal))
                    status = Chat.Completions(ctx);
                else if (path.EndsWith("/models", StringComparison.Ordinal))
                    status = Chat.Models(ctx);
                else if ((m = Regex.Match(path, "^/api/aeggis/v4/([^/]+)/wms$")).Success)
                    status = MapImages.Wms(ctx, q, "nspd " + m.Groups[1].Value);
                else if (path == "/map/geo/geoserver/wms")
                    status = MapImages.Wms(ctx, q, "fgislk");
                else if (path.StartsWith("/vt/", StringComparison.Ordinal))
                    status = MapImages.Tile(ctx, q, "google lyrs=" + Get(q, "lyrs") + " hl=" + Get(q, "hl"));
                else if (path == "/tiles")
                    status = MapImages.Tile(ctx, q, "yandex l=" + Get(q, "l") + " lang=" + Get(q, "lang"));
                else if ((m = Regex.Match(path, @"^/cgk/map/([^/]+)/tms/(\d+)/(\d+)/(\d+)(\.\w+)?$")).Success)
                    status = MapImages.Tile(ctx, XYZ(q, m), "nspd eeko " + m.Groups[1].Value);
                else if ((m = Regex.Match(path, @"^/plk/mapproxy/wmts/([^/]+)/([^/]+)/(\d+)/(\d+)/(\d+)(\.\w+)?$")).Success)
                    status = MapImages.Tile(ctx, XYZ(q, m, 1), "fgislk " + m.Groups[1].Value + " " + m.Groups[2].Value);
                else
                    status = Send(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("404 Not Found: " + path));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                // Any thrown error, such as malformed JSON in a chat request, ends here as a
                // plain-text 500, where the real chat service replies 400 with a JSON error
                // object.
                status = Send(ctx, 500, "text/plain", Encoding.UTF8.GetBytes("500 " + ex.Message));
            }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {req.HttpMethod} {req.RawUrl} -> {status}");
        }

        // Parameters as the real servers read them: from the query and, for Google's /vt/k=v&k=v, from the path.
        static Dictionary<string, string> Params(string rawUrl)
        {
            var q = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in rawUrl.Split('?', '&', '/'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0) q[Uri.UnescapeDataString(part.Substring(0, eq))] = Uri.UnescapeDataString(part.Substring(eq + 1).Replace('+', ' '));
            }
            return q;
        }

        static Dictionary<string, string> XYZ(Dictionary<string, string> q, Match m, int skip = 0)
        {
            q["z"] = m.Groups[2 + skip].Value;
            q["x"] = m.Groups[3 + skip].Value;
            q["y"] = m.Groups[4 + skip].Value;
            return q;
        }

        public static string Get(Dictionary<string, string> q, string key) => q.TryGetValue(key, out string v) ? v : "";

        public static int Send(HttpListenerContext ctx, int status, string contentType, byte[] body)
        {
            HttpListenerResponse resp = ctx.Response;
            resp.StatusCode = status;
            resp.ContentType = contentType;
            resp.ContentLength64 = body.Length;
            resp.OutputStream.Write(body, 0, body.Length);
            resp.Close();
            return status;
        }
    }
}
