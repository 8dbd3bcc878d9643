// Stand-in for the OpenAI-compatible AI chat service: POST {endpoint}/chat/completions and GET {endpoint}/models,
// Bearer key checked. The reply is computed from the request: a short text about the prompt and the image, then
// the WKT POLYGON (pixel coordinates, x right, y down) of the convex hull of the image's non-background pixels
// (background = transparent or near-white).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Services
{
    static class Chat
    {
        static readonly List<string> models = new List<string> { Environment.GetEnvironmentVariable("SERVICES_MODEL") ?? "qwen-vl-max" };

        public static int Models(HttpListenerContext ctx)
        {
            if (ctx.Request.HttpMethod != "GET") return Error(ctx, 405, "Method not allowed", "invalid_request_error", null);
            if (Unauthorized(ctx, out int status)) return status;
            string[] ids;
            lock (models) ids = models.ToArray();
            return Json(ctx, 200, j =>
            {
                j.WriteString("object", "list");
                j.WriteStartArray("data");
                foreach (string id in ids)
                {
                    j.WriteStartObject();
                    j.WriteString("id", id);
                    j.WriteString("object", "model");
                    j.WriteNumber("created", 0);
                    j.WriteString("owned_by", "services-stand-in");
                    j.WriteEndObject();
                }
                j.WriteEndArray();
            });
        }

        public static int Completions(HttpListenerContext ctx)
        {
            if (ctx.Request.HttpMethod != "POST") return Error(ctx, 405, "Method not allowed", "invalid_request_error", null);
            if (Unauthorized(ctx, out int status)) return status;
            string body;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            JsonDocument doc;
            try { doc = JsonDocument.Parse(body); }
            catch (JsonException ex) { return Error(ctx, 400, "We could not parse the JSON body of your request: " + ex.Message, "invalid_request_error", null); }
            using (doc)
            {
                JsonElement root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("model", out JsonElement modelEl) || modelEl.ValueKind != JsonValueKind.String)
                    return Error(ctx, 400, "you must provide a model parameter", "invalid_request_error", "model");
                if (!root.TryGetProperty("messages", out JsonElement messages) || messages.ValueKind != JsonValueKind.Array || messages.GetArrayLength() == 0)
                    return Error(ctx, 400, "'messages' must be a non-empty array", "invalid_request_error", "messages");
                if (root.TryGetProperty("temperature", out JsonElement t) && (t.ValueKind != JsonValueKind.Number || t.GetDouble() < 0 || t.GetDouble() > 2))
                    return Error(ctx, 400, "'temperature' must be a number in 0..2", "invalid_request_error", "temperature");
                int maxTokens = int.MaxValue;
                if (root.TryGetProperty("max_tokens", out JsonElement mt) && (mt.ValueKind != JsonValueKind.Number || !mt.TryGetInt32(out maxTokens) || maxTokens < 1))
                    return Error(ctx, 400, "'max_tokens' must be a positive integer", "invalid_request_error", "max_tokens");
                string model = modelEl.GetString();
                lock (models) if (!models.Contains(model)) models.Add(model);

                // The last user message is the question; its text parts and its last image_url are read.
                var prompt = new StringBuilder();
                string imageUrl = null;
                JsonElement user = messages.EnumerateArray().LastOrDefault(m => m.ValueKind == JsonValueKind.Object && m.TryGetProperty("role", out JsonElement r) && r.GetString() == "user");
                if (user.ValueKind == JsonValueKind.Object && user.TryGetProperty("content", out JsonElement content))
                {
                    if (content.ValueKind == JsonValueKind.String) prompt.Append(content.GetString());
                    else if (content.ValueKind == JsonValueKind.Array)
                        foreach (JsonElement part in content.EnumerateArray())
                        {
                            string type = part.TryGetProperty("type", out JsonElement te) ? te.GetString() : "";
                            if (type == "text" && part.TryGetProperty("text", out JsonElement tx)) prompt.Append(tx.GetString()).Append(' ');
                            else if (type == "image_url" && part.TryGetProperty("image_url", out JsonElement iu))
                                imageUrl = iu.ValueKind == JsonValueKind.String ? iu.GetString() : iu.TryGetProperty("url", out JsonElement u) ? u.GetString() : null;
                        }
                }
                string reply;
                if (imageUrl == null) reply = Describe(prompt.ToString().Trim(), null);
                else
                {
                    int comma = imageUrl.IndexOf(',');
                    if (!imageUrl.StartsWith("data:image/", StringComparison.Ordinal) || comma < 0 || !imageUrl.Substring(0, comma).EndsWith(";base64", StringComparison.Ordinal))
                        return Error(ctx, 400, "Invalid image_url: only data:image/...;base64 URIs are accepted", "invalid_request_error", "messages");
                    try
                    {
                        using (var ms = new MemoryStream(Convert.FromBase64String(imageUrl.Substring(comma + 1))))
                        using (var bmp = new Bitmap(ms))
                            reply = Describe(prompt.ToString().Trim(), bmp);
                    }
                    catch (Exception ex) when (ex is FormatException || ex is ArgumentException)
                    {
                        return Error(ctx, 400, "Invalid image: the data URI does not hold a readable image", "invalid_request_error", "messages");
                    }
                }

                // About four characters a token; a reply longer than max_tokens is cut as the real service cuts it.
                string finish = "stop";
                if (reply.Length > (long)maxTokens * 4) { reply = reply.Substring(0, maxTokens * 4); finish = "length"; }
                int promptTokens = (body.Length - (imageUrl?.Length ?? 0)) / 4 + (imageUrl != null ? 85 : 0);
                int completionTokens = (reply.Length + 3) / 4;
                return Json(ctx, 200, j =>
                {
                    j.WriteString("id", "chatcmpl-" + Guid.NewGuid().ToString("N").Substring(0, 24));
                    j.WriteString("object", "chat.completion");
                    j.WriteNumber("created", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    j.WriteString("model", model);
                    j.WriteStartArray("choices");
                    j.WriteStartObject();
                    j.WriteNumber("index", 0);
                    j.WriteStartObject("message");
                    j.WriteString("role", "assistant");
                    j.WriteString("content", reply);
                    j.WriteEndObject();
                    j.WriteString("finish_reason", finish);
                    j.WriteEndObject();
                    j.WriteEndArray();
                    j.WriteStartObject("usage");
                    j.WriteNumber("prompt_tokens", promptTokens);
                    j.WriteNumber("completion_tokens", completionTokens);
                    j.WriteNumber("total_tokens", promptTokens + completionTokens);
                    j.WriteEndObject();
                });
            }
        }

        static string Describe(string prompt, Bitmap bmp)
        {
            string head = prompt.Length == 0 ? "Запрос без текста." : "Запрос: «" + (prompt.Length > 80 ? prompt.Substring(0, 80) + "…" : prompt) + "».";
            if (bmp == null) return head + " Изображение не получено: контур построить не по чему.";
            var points = new List<Point>();
            long count = 0;
            int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var argb = new int[bmp.Width * bmp.Height];
            for (int y = 0; y < bmp.Height; y++) Marshal.Copy(data.Scan0 + y * data.Stride, argb, y * bmp.Width, bmp.Width);
            bmp.UnlockBits(data);
            for (int y = 0; y < bmp.Height; y++)
            {
                int left = -1, right = -1;
                for (int x = 0; x < bmp.Width; x++)
                {
                    Color c = Color.FromArgb(argb[y * bmp.Width + x]);
                    if (c.A == 0 || (c.R >= 250 && c.G >= 250 && c.B >= 250)) continue;
                    if (left < 0) left = x;
                    right = x;
                    count++;
                }
                if (left < 0) continue;
                // Each pixel is the unit square [x, x+1]×[y, y+1]; the row's outermost squares bound the hull.
                points.Add(new Point(left, y)); points.Add(new Point(right + 1, y));
                points.Add(new Point(left, y + 1)); points.Add(new Point(right + 1, y + 1));
                minX = Math.Min(minX, left); maxX = Math.Max(maxX, right); minY = Math.Min(minY, y); maxY = y;
            }
            string size = $"Изображение {bmp.Width}×{bmp.Height} px";
            if (count == 0) return head + " " + size + ": все пиксели фоновые (белые или прозрачные), объектов не найдено.";
            List<Point> hull = ConvexHull(points);
            hull.Add(hull[0]);
            return head + " " + size + string.Format(CultureInfo.InvariantCulture,
                       ": не фоновых пикселей {0} ({1:F1}%), они лежат в x {2}..{3}, y {4}..{5}. Контур области (WKT, пиксели, x вправо, y вниз):\n",
                       count, 100.0 * count / ((long)bmp.Width * bmp.Height), minX, maxX, minY, maxY)
                   + "POLYGON((" + string.Join(", ", hull.Select(p => p.X + " " + p.Y)) + "))";
        }

        // Andrew's monotone chain; collinear points are dropped.
        static List<Point> ConvexHull(List<Point> pts)
        {
            var p = pts.Distinct().OrderBy(a => a.X).ThenBy(a => a.Y).ToList();
            if (p.Count < 3) return p;
            long Cross(Point o, Point a, Point b) => (long)(a.X - o.X) * (b.Y - o.Y) - (long)(a.Y - o.Y) * (b.X - o.X);
            var hull = new List<Point>();
            for (int pass = 0; pass < 2; pass++)
            {
                int start = hull.Count;
                foreach (Point pt in pass == 0 ? p : Enumerable.Reverse(p))
                {
                    while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], pt) <= 0) hull.RemoveAt(hull.Count - 1);
                    hull.Add(pt);
                }
                hull.RemoveAt(hull.Count - 1);
            }
            return hull;
        }

        static bool Unauthorized(HttpListenerContext ctx, out int status)
        {
            string auth = ctx.Request.Headers["Authorization"] ?? "";
            string key = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : "";
            status = 0;
            if (key == Program.ApiKey) return false;
            status = key.Length == 0
                ? Error(ctx, 401, "You didn't provide an API key. You need to provide your API key in an Authorization header using Bearer auth (i.e. Authorization: Bearer YOUR_KEY).", "invalid_request_error", null)
                : Error(ctx, 401, "Incorrect API key provided: " + (key.Length > 6 ? key.Substring(0, 3) + "***" + key.Substring(key.Length - 3) : "***") + ".", "invalid_request_error", null, "invalid_api_key");
            return true;
        }

        static int Error(HttpListenerContext ctx, int status, string message, string type, string param, string code = null) =>
            Json(ctx, status, j =>
            {
                j.WriteStartObject("error");
                j.WriteString("message", message);
                j.WriteString("type", type);
                if (param == null) j.WriteNull("param"); else j.WriteString("param", param);
                if (code == null) j.WriteNull("code"); else j.WriteString("code", code);
                j.WriteEndObject();
            });

        static int Json(HttpListenerContext ctx, int status, Action<Utf8JsonWriter> write)
        {
            using (var ms = new MemoryStream())
            {
                using (var j = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                {
                    j.WriteStartObject();
                    write(j);
                    j.WriteEndObject();
                }
                return Program.Send(ctx, status, "application/json; charset=utf-8", ms.ToArray());
            }
        }
    }
}
