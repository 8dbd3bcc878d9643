namespace RastrNet.Core.Map
{
    /// <summary>XYZ-источник пользовательского слоя; грузится и склеивается как слой LayerCache.</summary>
    public sealed class TileLayer : App.LayerCache.CachedLayer
    {
    }
}
