/*
 * Holds the editable settings of a user-defined WMS or TMS layer and converts them into a
 * TileLayer, filling in defaults for blank or out-of-range settings.
 */
using System;
using RastrNet.Core.Models;

namespace RastrNet.Core.Map
{
    /// <summary>Пользовательский слой (произвольный WMS/TMS), в том числе одним URL-шаблоном.</summary>
    public sealed class CustomWmsLayer
    {
        public string Key { get; set; } = "";
        public string Service { get; set; } = "";       // MapService.ToString()
        public string Title { get; set; } = "";
        public string LayerId { get; set; } = "";
        public string UrlTemplate { get; set; } = "";     // полный шаблон запроса/тайла
        public string Crs { get; set; } = "EPSG:3857";
        public string Format { get; set; } = "image/png";
        public string Styles { get; set; } = "";
        public string Version { get; set; } = "1.3.0";
        public bool Transparent { get; set; } = true;
        public string Kind { get; set; } = "WMS";   // WMS | TMS
        public string Servers { get; set; } = "";
        public int MinZ { get; set; } = 1;
        public int MaxZ { get; set; } = 19;
        public string Projection { get; set; } = "EPSG:3857";
        public string Referer { get; set; } = ""; // пусто = google.com
        public bool FlipY { get; set; }
        public string UserAgent { get; set; } = "";
        public string Accept { get; set; } = "image/*,*/*;q=0.8";
        public string FilePrefix { get; set; } = "Rastr_Custom";

        /// <summary>
        /// MinZ below 0 becomes 0, and MaxZ below MinZ is raised to MinZ; for example, MinZ 5 with
        /// MaxZ 3 gives zoom 5 to 5. A blank Title falls back to Key, and a blank UserAgent to
        /// HttpClientFactory.DefaultUserAgent. Crs, Format, Styles, Version, Transparent, Kind and
        /// LayerId are not used here.
        /// </summary>
        public TileLayer BuildTileSource()
        {
            // Servers may be separated by commas, semicolons or spaces; for example, "a, b;c"
            // gives [a, b, c]. When there are none, the single subdomain "0" is used.
            string[] srv = (Servers ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return new TileLayer
            {
                Id = Key,
                Title = string.IsNullOrWhiteSpace(Title) ? Key : Title,
                UrlTemplate = UrlTemplate ?? "",
                Subdomains = srv.Length > 0 ? srv : new[] { "0" },
                Referer = string.IsNullOrWhiteSpace(Referer) ? "https://www.google.com/maps/" : Referer,
                UserAgent = string.IsNullOrWhiteSpace(UserAgent) ? RastrNet.Core.Services.HttpClientFactory.DefaultUserAgent : UserAgent,
                Accept = string.IsNullOrWhiteSpace(Accept) ? "image/*,*/*;q=0.8" : Accept,
                MinZoom = MinZ < 0 ? 0 : MinZ,
                MaxZoom = MaxZ < MinZ ? MinZ : MaxZ,
                Projection = string.IsNullOrWhiteSpace(Projection) ? "EPSG:3857" : Projection,
                FlipY = FlipY,
                FilePrefix = string.IsNullOrWhiteSpace(FilePrefix) ? "Rastr_Custom" : FilePrefix,
            };
        }
    }
}
