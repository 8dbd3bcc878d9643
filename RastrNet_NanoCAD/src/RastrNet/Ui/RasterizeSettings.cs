using System;
using System.Collections.Generic;
using System.Text.Json;

namespace RastrNet.Ui
{
    /// <summary>
    /// Установки растеризации (Rstr_Rstz), хранятся в чертеже: RastrNet/RasterizeSettings, JSON.
    /// Цвета — 0xRRGGBB.
    /// </summary>
    public sealed class RasterizeSettings
    {
        public bool Transparent { get; set; } = true;
        /// <summary>
        /// Colors are 0xRRGGBB with no alpha byte; alpha is held separately. Nothing here clamps
        /// colors or alphas to their ranges.
        /// </summary>
        public int BgColor { get; set; } = 0xFFFFFF;
        public int BgAlpha { get; set; } = 0;
        public int MaxSide { get; set; } = 4096;
        public double PxPerMm { get; set; } = 4.0;
        public bool VectorOnly { get; set; }
        public double PixelM { get; set; } = 0.10;
        public bool PixelAuto { get; set; }
        public bool TextEnabled { get; set; } = true;
        public bool TextRotate { get; set; } = true;
        public bool TextColor { get; set; }
        public bool TextAttrs { get; set; } = true;
        public bool TextHaloOutside { get; set; } = true;
        public int TextFgColor { get; set; } = 0x000000;
        public int TextHaloColor { get; set; } = 0xFFFFFF;
        public int TextHaloRadiusPx { get; set; } = 1;
        public double TextFallbackM { get; set; } = 2.5;
        public bool CaptureScreenPrimitives { get; set; } = true;
        public bool EdgeVectorEnabled { get; set; }
        public float EdgeVectorW { get; set; } = 2f;
        public int EdgeVectorColor { get; set; } = 0xFFFFFF;
        public int EdgeVectorAlpha { get; set; } = 255;
        public bool EdgeRasterEnabled { get; set; }
        public float EdgeRasterW { get; set; } = 2f;
        public int EdgeRasterColor { get; set; } = 0xFFFFFF;
        public int EdgeRasterAlpha { get; set; } = 220;
        public int EdgeInkAlphaMin { get; set; } = 32;
        /// <summary>
        /// An explicit "Layers": null in stored JSON replaces this empty list with null, so readers
        /// must allow for null.
        /// </summary>
        public List<LayerStyle> Layers { get; set; } = new List<LayerStyle>();

        public bool GetTransparent() => Transparent;
        public int GetBgColor() => BgColor;
        public int GetBgAlpha() => BgAlpha;
        public int GetMaxSide() => MaxSide;
        public double GetPxPerMm() => PxPerMm;
        public bool GetVectorOnly() => VectorOnly;
        public double GetPixelM() => PixelM;
        public bool GetPixelAuto() => PixelAuto;
        public bool GetTextEnabled() => TextEnabled;
        public bool GetTextRotate() => TextRotate;
        public bool GetTextColor() => TextColor;
        public bool GetTextAttrs() => TextAttrs;
        public bool GetTextHaloOutside() => TextHaloOutside;
        public int GetTextFgColor() => TextFgColor;
        public void SetTextFgColor(int v) => TextFgColor = v;
        public int GetTextHaloColor() => TextHaloColor;
        public void SetTextHaloColor(int v) => TextHaloColor = v;
        public int GetTextHaloRadiusPx() => TextHaloRadiusPx;
        public double GetTextFallbackM() => TextFallbackM;
        public bool GetCaptureScreenPrimitives() => CaptureScreenPrimitives;
        public bool GetEdgeVectorEnabled() => EdgeVectorEnabled;
        public float GetEdgeVectorW() => EdgeVectorW;
        public int GetEdgeVectorColor() => EdgeVectorColor;
        public void SetEdgeVectorColor(int v) => EdgeVectorColor = v;
        public int GetEdgeVectorAlpha() => EdgeVectorAlpha;
        public bool GetEdgeRasterEnabled() => EdgeRasterEnabled;
        public float GetEdgeRasterW() => EdgeRasterW;
        public int GetEdgeRasterColor() => EdgeRasterColor;
        public void SetEdgeRasterColor(int v) => EdgeRasterColor = v;
        public int GetEdgeRasterAlpha() => EdgeRasterAlpha;
        public int GetEdgeInkAlphaMin() => EdgeInkAlphaMin;

        /// <summary>
        /// Only public properties are written, so the Get/Set helper methods add nothing to the
        /// stored JSON.
        /// </summary>
        public string ToJson() => JsonSerializer.Serialize(this);

        /// <summary>Пустой или битый JSON — установки по умолчанию.</summary>
        public static RasterizeSettings FromJson(string json)
        {
            // A null or malformed string throws and falls back to defaults here; the literal
            // "null" yields null and gets the same fallback. Keys missing from the JSON keep the
            // initializer defaults.
            try { return JsonSerializer.Deserialize<RasterizeSettings>(json) ?? new RasterizeSettings(); }
            catch { return new RasterizeSettings(); }
        }
    }

    /// <summary>Стиль слоя в режиме «форма»: цвет, толщина в мм, тип линии (0 сплошная … 4 штрих-2точки).</summary>
    public sealed class LayerStyle
    {
        public string Name { get; set; } = "";
        public bool On { get; set; } = true;
        public int Color { get; set; }
        public double WidthMm { get; set; } = 0.3;
        /// <summary>
        /// The 0..4 range from the summary is not checked here.
        /// </summary>
        public int LineType { get; set; }
    }

    /// <summary>Растр окна: Бл — подложка, Сл — оверлей (кайма по пикселям), Вк — берётся в выход.</summary>
    public sealed class RasterEntry
    {
        public string Path = "";
        public double MinX, MinY, MaxX, MaxY;
        public int PixelWidth, PixelHeight;
        /// <summary>
        /// By default a raster is an underlay and is included in the output, not an overlay.
        /// </summary>
        public bool Base = true, Overlay, Include = true;
        /// <summary>
        /// Shows the file name only, so two rasters from different folders with the same name look
        /// identical.
        /// </summary>
        public override string ToString() => System.IO.Path.GetFileName(Path);
    }

    /// <summary>Запрос одного запуска: слои и растры окна (в порядке отрисовки, последний — сверху), единый выход.</summary>
    public sealed class RasterizeRequest
    {
        public List<LayerStyle> Layers = new List<LayerStyle>();
        /// <summary>
        /// List order is draw order: the last entry is drawn on top.
        /// </summary>
        public List<RasterEntry> Rasters = new List<RasterEntry>();
        public bool SingleOutput = true;
        /// <summary>Выгрузка по OK; форма открыта и показывает прогресс.</summary>
        public Action<FrmRasterizeStyles> Run;

        public bool GetSingleOutput() => SingleOutput;
    }
}
