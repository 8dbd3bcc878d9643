/*
 * Serves loopback HTTP for tests. The constructor takes a free port and starts listening, then a
 * background thread passes each request URL to the handler. The reply is the returned bitmap as
 * PNG, or a 404 when the handler returns null. Requests counts every request the server accepts,
 * so tests can assert how many downloads took place. Dispose stops the listener, which ends the
 * serving loop.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Threading;

namespace RastrNet.Tests.Core
{
    /// <summary>HttpListener on 127.0.0.1: answers each request with the PNG (or status) the handler computes.</summary>
    sealed class LocalTileServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly Func<Uri, Bitmap> _handler;
        public readonly string Root;
        /// <summary>
        /// The server thread increments this with Interlocked, and tests read it after the code
        /// under test has finished.
        /// </summary>
        public int Requests;

        public LocalTileServer(Func<Uri, Bitmap> handler)
        {
            _handler = handler;
            Root = "http://127.0.0.1:" + RastrNet.Tests.Plugins.RasterCad.FreePort() + "/";
            _listener.Prefixes.Add(Root);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // Stop and Close in Dispose make the blocking GetContext throw, and that ends the
                // thread here.
                try { ctx = _listener.GetContext(); } catch { return; }
                Interlocked.Increment(ref Requests);
                // The using disposes whatever the handler returns after each response, so the
                // handler must return a new bitmap for every call.
                using (var bmp = _handler(ctx.Request.Url))
                {
                    if (bmp == null) ctx.Response.StatusCode = 404;
                    else
                    {
                        var ms = new MemoryStream();
                        bmp.Save(ms, ImageFormat.Png);
                        ctx.Response.ContentType = "image/png";
                        ctx.Response.OutputStream.Write(ms.ToArray(), 0, (int)ms.Length);
                    }
                }
                // Closing the response sends it, whether it is a 404 or a PNG.
                ctx.Response.Close();
            }
        }

        public static Bitmap Filled(int w, int h, Color c)
        {
            var b = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(b)) g.Clear(c);
            return b;
        }

        public void Dispose() { _listener.Stop(); _listener.Close(); }
    }
}
