// Stand-in for the CAD host API (nanoCAD Teigha.DatabaseServices / AutoCAD Autodesk.AutoCAD.DatabaseServices), not the real host:
// the drawing entities with the properties the plugins read.
using System.Collections;
using System.IO;
#if NANOCAD
namespace Teigha.DatabaseServices
#else
namespace Autodesk.AutoCAD.DatabaseServices
#endif
{
    public enum LineWeight { ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1 }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public Transparency Transparency { get; set; } = new Transparency(255);
        public bool Visible { get; set; } = true;
        public Extents3d GeometricExtents => Bounds(Points());
        internal virtual IEnumerable<Point3d> Points() => Enumerable.Empty<Point3d>();
        internal static Extents3d Bounds(IEnumerable<Point3d> points)
        {
            var p = points.ToList();
            if (p.Count == 0) throw new RX.Exception(RX.ErrorStatus.InvalidInput);
            return new Extents3d(new Point3d(p.Min(q => q.X), p.Min(q => q.Y), p.Min(q => q.Z)), new Point3d(p.Max(q => q.X), p.Max(q => q.Y), p.Max(q => q.Z)));
        }
    }

    public sealed class Line : Entity
    {
        public Line() { }
        public Line(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
        internal override IEnumerable<Point3d> Points() => new[] { StartPoint, EndPoint };
    }

    public sealed class Circle : Entity
    {
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        internal override IEnumerable<Point3d> Points() => new[] { Center + new Vector3d(-Radius, -Radius, 0), Center + new Vector3d(Radius, Radius, 0) };
    }

    public sealed class Polyline : Entity
    {
        readonly List<Point2d> vertices = new List<Point2d>();
        public int NumberOfVertices => vertices.Count;
        public bool Closed { get; set; }
        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth) => vertices.Insert(index, point);
        public Point2d GetPoint2dAt(int index) => vertices[index];
        internal override IEnumerable<Point3d> Points() => vertices.Select(v => new Point3d(v.X, v.Y, 0));
    }

    public class DBText : Entity
    {
        public Point3d Position { get; set; }
        public string TextString { get; set; } = "";
        public double Height { get; set; }
        public double Rotation { get; set; }
        internal override IEnumerable<Point3d> Points() => new[] { Position, Position + new Vector3d(Height * 0.7 * TextString.Length, Height, 0) };
    }

    public sealed class AttributeReference : DBText { }

    public sealed class MText : Entity
    {
        public Point3d Location { get; set; }
        public string Contents { get; set; } = "";
        public double TextHeight { get; set; }
        public double Rotation { get; set; }
        internal override IEnumerable<Point3d> Points() => new[] { Location };
    }

    public sealed class BulgeVertex
    {
        public BulgeVertex(Point2d vertex, double bulge) { Vertex = vertex; Bulge = bulge; }
        public Point2d Vertex { get; }
        public double Bulge { get; }
    }

    public sealed class BulgeVertexCollection : IEnumerable<BulgeVertex>
    {
        readonly List<BulgeVertex> items = new List<BulgeVertex>();
        public int Count => items.Count;
        public void Add(BulgeVertex vertex) => items.Add(vertex);
        public IEnumerator<BulgeVertex> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public sealed class HatchLoop
    {
        public HatchLoop(BulgeVertexCollection polyline) { Polyline = polyline; }
        public bool IsPolyline => true;
        public BulgeVertexCollection Polyline { get; }
    }

    public sealed class Hatch : Entity
    {
        readonly List<HatchLoop> loops = new List<HatchLoop>();
        public int NumberOfLoops => loops.Count;
        public HatchLoop GetLoopAt(int index) => loops[index];
        internal override IEnumerable<Point3d> Points() => loops.SelectMany(l => l.Polyline).Select(v => new Point3d(v.Vertex.X, v.Vertex.Y, 0));
    }

    public sealed class RasterImageDef : DBObject
    {
        const string DictKey = "ACAD_IMAGE_DICT";
        string source = "";
        Vector2d? size;
        public string SourceFileName { get => source; set { source = value ?? ""; size = null; } }
        public string ActiveFileName => File.Exists(source) ? Path.GetFullPath(source) : "";
        public Vector2d Size => size ??= ReadSize();
        public void Load()
        {
            if (ActiveFileName == "") throw new RX.Exception(RX.ErrorStatus.FileNotFound);
            size = ReadSize();
        }
        Vector2d ReadSize()
        {
            if (ActiveFileName == "") return new Vector2d(0, 0);
            using (var fs = File.OpenRead(ActiveFileName))
            using (var img = System.Drawing.Image.FromStream(fs, false, false))
                return new Vector2d(img.Width, img.Height);
        }
        public static ObjectId GetImageDictionary(Database db)
        {
            var nod = (DBDictionary)db.NamedObjectsDictionaryId.Obj;
            return nod.Contains(DictKey) ? nod.GetAt(DictKey) : ObjectId.Null;
        }
        public static ObjectId CreateImageDictionary(Database db)
        {
            var nod = (DBDictionary)db.NamedObjectsDictionaryId.Obj;
            if (nod.Contains(DictKey)) return nod.GetAt(DictKey);
            bool w = nod.Write;
            nod.Write = true;
            var id = nod.SetAt(DictKey, new DBDictionary { Write = false });
            nod.Write = w;
            return id;
        }
    }

    /// <summary>The drawing's raster settings object (ACAD_IMAGE_VARS).</summary>
    public sealed class RasterVariables : DBObject { }

    public sealed class RasterImage : Entity
    {
        public ObjectId ImageDefId { get; set; }
        public CoordinateSystem3d Orientation { get; set; }
        public bool ShowImage { get; set; } = true;
        public bool ImageTransparency { get; set; }
        public bool IsClipped { get; set; }
        public string Path => (ImageDefId.Obj as RasterImageDef)?.SourceFileName ?? "";
        internal override IEnumerable<Point3d> Points()
        {
            var o = Orientation;
#if NANOCAD
            // nanoCAD reads the orientation vectors as one pixel step of the image.
            var px = (ImageDefId.IsNull ? null : ImageDefId.Obj as RasterImageDef)?.Size ?? new Vector2d(1, 1);
            Vector3d u = o.Xaxis * px.X, v = o.Yaxis * px.Y;
#else
            Vector3d u = o.Xaxis, v = o.Yaxis;
#endif
            return new[] { o.Origin, o.Origin + u, o.Origin + v, o.Origin + u + v };
        }
    }
}
