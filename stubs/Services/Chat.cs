// Stand-in for the OpenAI-compatible AI chat service: POST {endpoint}/chat/completions and GET {endpoint}/models,
// Bearer key checked (401 with error.message otherwise). The reply is computed from the request: a short text
// about the prompt and the image, then the WKT POLYGON (pixel coordinates, x right, y down) of the convex hull
// of the image's non-background pixels (background = transparent or near-white).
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
        // The settings form only checks that the key is taken; the list names the model the plugins ask for by default.
        public static int Models(HttpListenerContext ctx)
        {
            if (Unauthorized(ctx, out int status)) return status;
            // The real list answer also has "object": "list", and each model entry carries object,
            // created and owned_by; here the answer is only "data" holding one entry with just an
            // id.
            return Json(ctx, 200, j =>
            {
                j.WriteStartArray("data");
                j.WriteStartObject();
                j.WriteString("id", "qwen-vl-max");
                j.WriteEndObject();
                j.WriteEndArray();
            });
        }

        public static int Completions(HttpListenerContext ctx)
        {
            if (Unauthorized(ctx, out int status)) return status;
            string body;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            using (JsonDocument doc = JsonDocument.Parse(body))
            {
                JsonElement root = doc.RootElement;
                // The last user message is the question; its text parts and its last image_url are read.
                var prompt = new StringBuilder();
                string imageUrl = null;
                // Only the messages are read; the model field and every other request option are
                // ignored here, unlike the real service.
                JsonElement user = root.GetProperty("messages").EnumerateArray().LastOrDefault(m => m.TryGetProperty("role", out JsonElement r) && r.GetString() == "user");
                if (user.ValueKind == JsonValueKind.Object && user.TryGetProperty("content", out JsonElement content))
                {
                    if (content.ValueKind == JsonValueKind.String) prompt.Append(content.GetString());
                    else if (content.ValueKind == JsonValueKind.Array)
                        foreach (JsonElement part in content.EnumerateArray())
                        {
                            string type = part.GetProperty("type").GetString();
                            if (type == "text") prompt.Append(part.GetProperty("text").GetString()).Append(' ');
                            else if (type == "image_url") imageUrl = part.GetProperty("image_url").GetProperty("url").GetString();
                        }
                }
                string reply;
                // Only a data URL is handled: the text after the first comma is decoded as base64.
                // The real service also accepts http(s) image URLs and fetches them.
                if (imageUrl == null) reply = Describe(prompt.ToString().Trim(), null);
                else
                    using (var ms = new MemoryStream(Convert.FromBase64String(imageUrl.Substring(imageUrl.IndexOf(',') + 1))))
                    using (var bmp = new Bitmap(ms))
                        reply = Describe(prompt.ToString().Trim(), bmp);
                // The real answer also carries id, object, created, model and usage, plus
                // finish_reason and index in each choice; here only the message's role and content
                // are written.
                return Json(ctx, 200, j =>
                {
                    j.WriteStartArray("choices");
                    j.WriteStartObject();
                    j.WriteStartObject("message");
                    j.WriteString("role", "assistant");
                    j.WriteString("content", reply);
                    j.WriteEndObject();
                    j.WriteEndObject();
                    j.WriteEndArray();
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
                ? Error(ctx, 401, "You didn't provide an API key. You need to provide your API key in an Authorization header using Bearer auth (i.e. Authorization: Bearer YOUR_KEY).")
                : Error(ctx, 401, "Incorrect API key provided: " + (key.Length > 6 ? key.Substring(0, 3) + "***" + key.Substring(key.Length - 3) : "***") + ".");
            return true;
        }

        /// <summary>
        /// Real error objects also carry type, param and code; only message is written here.
        /// </summary>
        static int Error(HttpListenerContext ctx, int status, string message) =>
            Json(ctx, status, j =>
            {
                j.WriteStartObject("error");
                j.WriteString("message", message);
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
