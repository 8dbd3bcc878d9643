/*
 * Describes one catalogue layer; LayerCache turns entries with a non-empty UrlBase into tile
 * sources, keyed by Id and named by Title.
 */
namespace RastrNet.Core.Models
{
    /// <summary>Слой каталога провайдера: WMS-слой или XYZ/WMTS-источник (UrlBase).</summary>
    public sealed class MapLayerInfo
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string WmsLayers { get; set; } = "";
        public string Kind { get; set; } = "";
        public string UrlBase { get; set; } = "";
        public string Styles { get; set; } = "";
    }
}
