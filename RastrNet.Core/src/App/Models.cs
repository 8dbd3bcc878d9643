/*
 * Plain data holders for a rendering model, each keeping private fields behind Get/Set method
 * pairs (Frame alone uses public fields) with no validation and with defaults set where the field
 * is declared. A Shape owns one RenderSettings, a list of ExportJob entries and a list of Frame
 * entries. RenderSettings keeps a list of OverlayStyle, and each ExportJob keeps one OverlayStyle.
 * Texture stands apart, holding raw bytes, size, bounds, path and format. Every getter returns the
 * stored object itself, so a list or array obtained from one holder stays shared with it.
 */
using System;
using System.Collections.Generic;

namespace App
{
    /// <summary>
    /// Every field has an inline default, so a newly constructed instance is fully populated and
    /// needs no setup call before its getters are read.
    /// </summary>
    public class RenderSettings
    {
        public string GetName() => name;
        public void SetName(string value) => name = value;

        /// <summary>
        /// GetLayers returns the live list, so adding to it changes this object. SetLayers stores
        /// the caller's list as is, without copying, so two settings objects given the same list
        /// share it. A null passed in is stored, and GetLayers then returns null.
        /// </summary>
        public List<OverlayStyle> GetLayers() => layers;
        public void SetLayers(List<OverlayStyle> value) => layers = value;

        public string GetFormat() => format;
        public void SetFormat(string value) => format = value;

        public bool GetEnabled() => enabled;
        public void SetEnabled(bool value) => enabled = value;

        public bool GetShowGrid() => showGrid;
        public void SetShowGrid(bool value) => showGrid = value;

        public bool GetSnapToGrid() => snapToGrid;
        public void SetSnapToGrid(bool value) => snapToGrid = value;

        public bool GetShowRulers() => showRulers;
        public void SetShowRulers(bool value) => showRulers = value;

        public bool GetAntialias() => antialias;
        public void SetAntialias(bool value) => antialias = value;

        /// <summary>
        /// The numeric setters store any value, including zero or negatives, with no clamping;
        /// SetScale(0) leaves scale at 0.
        /// </summary>
        public double GetScale() => scale;
        public void SetScale(double value) => scale = value;

        public int GetBackgroundColor() => backgroundColor;
        public void SetBackgroundColor(int value) => backgroundColor = value;

        public int GetForegroundColor() => foregroundColor;
        public void SetForegroundColor(int value) => foregroundColor = value;

        public int GetLineWidth() => lineWidth;
        public void SetLineWidth(int value) => lineWidth = value;

        public bool GetVisible() => visible;
        public void SetVisible(bool value) => visible = value;

        public int GetBorderColor() => borderColor;
        public void SetBorderColor(int value) => borderColor = value;

        public int GetOpacity() => opacity;
        public void SetOpacity(int value) => opacity = value;

        public bool GetPrintable() => printable;
        public void SetPrintable(bool value) => printable = value;

        public int GetPriority() => priority;
        public void SetPriority(int value) => priority = value;

        public int GetRevision() => revision;
        public void SetRevision(int value) => revision = value;

        public int GetResolution() => resolution;
        public void SetResolution(int value) => resolution = value;

        public double GetMargin() => margin;
        public void SetMargin(double value) => margin = value;

        public bool GetSelected() => selected;
        public void SetSelected(bool value) => selected = value;

        public double GetTolerance() => tolerance;
        public void SetTolerance(double value) => tolerance = value;

        /// <summary>
        /// Tags behave like layers: the returned list is the stored one, and the setter keeps the
        /// caller's reference.
        /// </summary>
        public List<string> GetTags() => tags;
        public void SetTags(List<string> value) => tags = value;

        public bool GetLocked() => locked;
        public void SetLocked(bool value) => locked = value;

        public float GetZoom() => zoom;
        public void SetZoom(float value) => zoom = value;

        public int GetTint() => tint;
        public void SetTint(int value) => tint = value;

        public int GetAlpha() => alpha;
        public void SetAlpha(int value) => alpha = value;

        public bool GetSmooth() => smooth;
        public void SetSmooth(bool value) => smooth = value;

        public float GetSpacing() => spacing;
        public void SetSpacing(float value) => spacing = value;

        public int GetGuideColor() => guideColor;
        public void SetGuideColor(int value) => guideColor = value;

        public int GetWidth() => width;
        public void SetWidth(int value) => width = value;

        public int GetHeight() => height;
        public void SetHeight(int value) => height = value;

        public bool GetDirty() => dirty;
        public void SetDirty(bool value) => dirty = value;

        /// <summary>
        /// On a new instance, enabled, printable and selected start false, while locked and dirty
        /// start true.
        /// </summary>
        private string name = "Rstrz";
        private List<OverlayStyle> layers = new List<OverlayStyle>();
        private string format = "PNG";
        private bool enabled;
        private bool showGrid = true;
        private bool snapToGrid = true;
        private bool showRulers = true;
        private bool antialias = true;
        private double scale = 2d;
        /// <summary>
        /// Colors are plain ints taken without range checks, so any int value is stored unchanged.
        /// </summary>
        private int backgroundColor = 1315860;
        private int foregroundColor = 16119285;
        private int lineWidth = 1;
        private bool visible = true;
        private int borderColor = 16777215;
        private int opacity = 255;
        private bool printable;
        private int priority;
        private int revision;
        private int resolution = 4096;
        private double margin = 4d;
        private bool selected;
        private double tolerance = 0.1;
        private List<string> tags = new List<string>();
        private bool locked = true;
        private float zoom = 2f;
        private int tint = 16777215;
        private int alpha = 255;
        private bool smooth = true;
        private float spacing = 2f;
        private int guideColor = 16777215;
        private int width = 220;
        private int height = 32;
        private bool dirty = true;
    }

    /// <summary>
    /// Each new job builds its own OverlayStyle and its own empty names list, so separately created
    /// jobs never share these defaults.
    /// </summary>
    public class ExportJob
    {
        /// <summary>
        /// GetSettings returns the stored OverlayStyle itself, so changes made through it land in
        /// this job.
        /// </summary>
        public OverlayStyle GetSettings() => settings;
        public void SetSettings(OverlayStyle value) => settings = value;

        public List<string> GetNames() => names;
        public void SetNames(List<string> value) => names = value;

        private OverlayStyle settings = new OverlayStyle();
        private List<string> names = new List<string>();
    }

    /// <summary>
    /// A new Shape gets its own RenderSettings, empty child and frame lists, and a six-element
    /// transform; flagged starts true.
    /// </summary>
    public class Shape
    {
        public RenderSettings GetSettings() => settings;
        public void SetSettings(RenderSettings value) => settings = value;

        public int GetId() => id;
        public void SetId(int value) => id = value;

        public int GetVersion() => version;
        public void SetVersion(int value) => version = value;

        /// <summary>
        /// The returned array is the stored one, so writing its elements changes this shape.
        /// SetTransform does not check the length, so an array with other than six elements is kept
        /// as given.
        /// </summary>
        public double[] GetTransform() => transform;
        public void SetTransform(double[] value) => transform = value;

        public string GetTitle() => title;
        public void SetTitle(string value) => title = value;

        /// <summary>
        /// Children and frames follow the same rule as the other lists: the getters expose the
        /// stored list, and the setters replace it without copying.
        /// </summary>
        public List<ExportJob> GetChildren() => children;
        public void SetChildren(List<ExportJob> value) => children = value;

        public List<Frame> GetFrames() => frames;
        public void SetFrames(List<Frame> value) => frames = value;

        public bool GetFlagged() => flagged;
        public void SetFlagged(bool value) => flagged = value;

        private RenderSettings settings = new RenderSettings();
        private int id;
        private int version;
        /// <summary>
        /// Starts as six zeros.
        /// </summary>
        private double[] transform = new double[6];
        private string title = "";
        private List<ExportJob> children = new List<ExportJob>();
        private List<Frame> frames = new List<Frame>();
        private bool flagged = true;
    }

    /// <summary>
    /// Width and height are separate fields and are not derived from or checked against the length
    /// of the byte data.
    /// </summary>
    public class Texture
    {
        /// <summary>
        /// Data starts as an empty array rather than null, so reading its Length works on a new
        /// instance until SetData(null) is called.
        /// </summary>
        public byte[] GetData() => data;
        public void SetData(byte[] value) => data = value;

        public int GetWidth() => width;
        public void SetWidth(int value) => width = value;

        public int GetHeight() => height;
        public void SetHeight(int value) => height = value;

        public double[] GetBounds() => bounds;
        public void SetBounds(double[] value) => bounds = value;

        public string GetPath() => path;
        public void SetPath(string value) => path = value;

        public string GetFormat() => format;
        public void SetFormat(string value) => format = value;

        private byte[] data = Array.Empty<byte>();
        private int width;
        private int height;
        /// <summary>
        /// Bounds starts as six zeros, and like Shape's transform it is returned and replaced by
        /// reference.
        /// </summary>
        private double[] bounds = new double[6];
        private string path = "";
        private string format = "PNG";
    }

    /// <summary>
    /// Fields are public and have no accessors, so code writes them directly. Because Frame is a
    /// class, every list holding the same instance sees each such write.
    /// </summary>
    public sealed class Frame
    {
        public int index;
        public int order;
        /// <summary>
        /// The four edges are independent doubles; nothing keeps left at or below right, or top in
        /// any order against bottom.
        /// </summary>
        public double left;
        public double top;
        public double right;
        public double bottom;
        public double angle;

        public LayerKind style;

        public bool filled;
        public bool closed;
        public bool hidden;
        public bool smooth;

        /// <summary>
        /// The label defaults to an empty string, so it is not null on a new frame.
        /// </summary>
        public string label = "";
    }
}
