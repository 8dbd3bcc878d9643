// Stand-in for the CAD host API (nanoCAD Teigha.GraphicsInterface / AutoCAD Autodesk.AutoCAD.GraphicsInterface), not the real host.
#if NANOCAD
namespace Teigha.GraphicsInterface
#else
namespace Autodesk.AutoCAD.GraphicsInterface
#endif
{
    public abstract class Drawable : RX.RXObject
    {
        internal virtual bool DrawSelf(WorldDraw wd) => true;
    }

    public abstract class DrawableOverrule : RX.Overrule
    {
        public virtual bool WorldDraw(Drawable drawable, WorldDraw wd) => drawable.DrawSelf(wd);
    }

    public sealed class SubEntityTraits
    {
        public EntityColor TrueColor { get; set; }
        public LineWeight LineWeight { get; set; }
    }

    public sealed class Geometry
    {
        public bool Draw(Drawable value) => true;
    }

    public class WorldDraw
    {
        internal WorldDraw() { }
        public Geometry Geometry { get; } = new Geometry();
        public SubEntityTraits SubEntityTraits { get; } = new SubEntityTraits();
    }
}
