/*
 * Describes one selectable layer of a service, either a built-in provider layer or a custom layer
 * from the configuration; ToString shows its Label.
 */
using RastrNet.Core.Map;
using RastrNet.Core.Models;

namespace GlyphRendering
{
    /// <summary>Вариант слоя сервиса: встроенный слой сборки или пользовательский.</summary>
    public sealed class LayerOption
    {
        public MapProviderId ProviderId;
        public bool IsCustom;
        public MapLayerInfo LayerInfo;
        public CustomWmsLayer CustomLayer;

        public override string ToString()
        {
            return Label;
        }

        public string Key = "";
        public string Label = "";
        public string LayerId = "";
    }
}
