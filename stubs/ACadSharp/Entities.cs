// Stand-in for ACadSharp 3.7.1's entities: the types and members that the DWG worker reads, with the geometry it
// calls (polygonal vertices, spline evaluation, insert and hatch explosion) computed here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities
{
    public abstract class Entity
    {
        public string ObjectName { get; internal set; }
        public bool IsInvisible { get; internal set; }
        public Layer Layer { get; internal set; }
        internal Color Color { get; set; }

        public Color GetActiveColor()
        {
            if (Color.Index == 256 && Layer != null) return Layer.Color;
            return Color.Index == 0 || Color.Index == 256 ? new Color(7) : Color;
        }

        /// <summary>Moves a block's entity to where an insert places it.</summary>
        internal virtual void Transform(Placement placement)
        {
        }

        internal Entity Copy()
        {
            return (Entity)MemberwiseClone();
        }

        internal static List<Entity> Place(IEnumerable<Entity> entities, Placement placement)
        {
            return entities.Select(delegate(Entity entity)
            {
                var copy = entity.Copy();
                copy.Transform(placement);
                return copy;
            }).ToList();
        }

        internal static List<XYZ> Map(IEnumerable<XYZ> points, Placement placement)
        {
            return points.Select(placement.Point).ToList();
        }
    }

    /// <summary>The insert's mapping of block coordinates: base point, scales, rotation, insertion point.</summary>
    internal sealed class Placement
    {
        private readonly XYZ _base;
        private readonly XYZ _origin;
        internal readonly XYZ Scales;
        internal readonly double Rotation;

        internal Placement(XYZ basePoint, XYZ origin, XYZ scale, double rotation)
        {
            _base = basePoint;
            _origin = origin;
            Scales = scale;
            Rotation = rotation;
        }

        internal bool Mirrored { get { return Scales.X * Scales.Y < 0; } }
        internal double Scale { get { return Math.Sqrt(Math.Abs(Scales.X * Scales.Y)); } }

        internal XYZ Point(XYZ point)
        {
            var moved = Vector(new XYZ(point.X - _base.X, point.Y - _base.Y, point.Z - _base.Z));
            return new XYZ(moved.X + _origin.X, moved.Y + _origin.Y, moved.Z + _origin.Z);
        }

        internal XYZ Vector(XYZ vector)
        {
            double x = vector.X * Scales.X, y = vector.Y * Scales.Y;
            double cos = Math.Cos(Rotation), sin = Math.Sin(Rotation);
            return new XYZ(x * cos - y * sin, x * sin + y * cos, vector.Z * Scales.Z);
        }

        internal double Angle(double angle)
        {
            var direction = Vector(new XYZ(Math.Cos(angle), Math.Sin(angle), 0));
            return Math.Atan2(direction.Y, direction.X);
        }
    }

    public sealed class UnknownEntity : Entity
    {
    }

    public sealed class Line : Entity
    {
        public XYZ StartPoint { get; internal set; }
        public XYZ EndPoint { get; internal set; }

        internal override void Transform(Placement placement)
        {
            StartPoint = placement.Point(StartPoint);
            EndPoint = placement.Point(EndPoint);
        }
    }

    public sealed class Ray : Entity
    {
        public XYZ StartPoint { get; internal set; }
        public XYZ Direction { get; internal set; }

        internal override void Transform(Placement placement)
        {
            StartPoint = placement.Point(StartPoint);
            Direction = placement.Vector(Direction);
        }
    }

    public sealed class XLine : Entity
    {
        public XYZ FirstPoint { get; internal set; }
        public XYZ Direction { get; internal set; }

        internal override void Transform(Placement placement)
        {
            FirstPoint = placement.Point(FirstPoint);
            Direction = placement.Vector(Direction);
        }
    }

    public sealed class Point : Entity
    {
        public XYZ Location { get; internal set; }

        internal override void Transform(Placement placement)
        {
            Location = placement.Point(Location);
        }
    }

    public class Vertex
    {
        internal Vertex(XYZ location, double bulge)
        {
            Location = location;
            Bulge = bulge;
        }

        public XYZ Location { get; private set; }
        public double Bulge { get; private set; }

        internal static List<Vertex> Map(IEnumerable<Vertex> vertices, Placement placement)
        {
            return vertices.Select(vertex => new Vertex(placement.Point(vertex.Location), placement.Mirrored ? -vertex.Bulge : vertex.Bulge)).ToList();
        }
    }

    public abstract class Polyline : Entity
    {
        public List<Vertex> Vertices { get; internal set; }
        public bool IsClosed { get; internal set; }

        internal override void Transform(Placement placement)
        {
            Vertices = Vertex.Map(Vertices, placement);
        }
    }

    public sealed class LwPolyline : Polyline
    {
        public double Elevation { get; internal set; }
    }

    public sealed class Polyline2D : Polyline
    {
    }

    public sealed class Polyline3D : Polyline
    {
    }

    public sealed class PolygonMesh : Polyline
    {
        public int MVertexCount { get; internal set; }
        public int NVertexCount { get; internal set; }
    }

    public sealed class PolyfaceMesh : Polyline
    {
        public List<VertexFaceRecord> Faces { get; internal set; }
    }

    public sealed class VertexFaceRecord
    {
        public short Index1 { get; internal set; }
        public short Index2 { get; internal set; }
        public short Index3 { get; internal set; }
        public short Index4 { get; internal set; }
    }

    public sealed class Mesh : Entity
    {
        public List<XYZ> Vertices { get; internal set; }
        public List<int[]> Faces { get; internal set; }
    }

    public class Circle : Entity
    {
        public XYZ Center { get; internal set; }
        public double Radius { get; internal set; }

        public List<XYZ> PolygonalVertexes(int precision)
        {
            return Around(0, 2 * Math.PI * (precision - 1) / precision, precision);
        }

        internal List<XYZ> Around(double start, double end, int precision)
        {
            var points = new List<XYZ>();
            for (int i = 0; i < precision; i++)
            {
                double angle = start + (end - start) * i / (precision - 1);
                points.Add(new XYZ(Center.X + Radius * Math.Cos(angle), Center.Y + Radius * Math.Sin(angle), Center.Z));
            }
            return points;
        }

        internal override void Transform(Placement placement)
        {
            Center = placement.Point(Center);
            Radius *= placement.Scale;
        }
    }

    public sealed class Arc : Circle
    {
        public double StartAngle { get; internal set; }
        public double EndAngle { get; internal set; }

        public new List<XYZ> PolygonalVertexes(int precision)
        {
            double end = EndAngle;
            while (end <= StartAngle) end += 2 * Math.PI;
            return Around(StartAngle, end, precision);
        }

        internal override void Transform(Placement placement)
        {
            base.Transform(placement);
            double start = placement.Angle(StartAngle), end = placement.Angle(EndAngle);
            StartAngle = placement.Mirrored ? end : start;
            EndAngle = placement.Mirrored ? start : end;
        }
    }

    public sealed class Ellipse : Entity
    {
        public XYZ Center { get; internal set; }
        public XYZ MajorAxisEndPoint { get; internal set; }
        public double RadiusRatio { get; internal set; }
        public double StartParameter { get; internal set; }
        public double EndParameter { get; internal set; }

        public bool IsFullEllipse
        {
            get { return Math.Abs(EndParameter - StartParameter - 2 * Math.PI) < 1e-9 || Math.Abs(EndParameter - StartParameter) < 1e-9; }
        }

        public List<XYZ> PolygonalVertexes(int precision)
        {
            double end = EndParameter;
            while (end <= StartParameter) end += 2 * Math.PI;
            if (IsFullEllipse) end = StartParameter + 2 * Math.PI * (precision - 1) / precision;
            var points = new List<XYZ>();
            for (int i = 0; i < precision; i++)
            {
                double parameter = StartParameter + (end - StartParameter) * i / (precision - 1);
                double cos = Math.Cos(parameter), sin = Math.Sin(parameter) * RadiusRatio;
                points.Add(new XYZ(
                    Center.X + MajorAxisEndPoint.X * cos - MajorAxisEndPoint.Y * sin,
                    Center.Y + MajorAxisEndPoint.Y * cos + MajorAxisEndPoint.X * sin,
                    Center.Z));
            }
            return points;
        }

        internal override void Transform(Placement placement)
        {
            Center = placement.Point(Center);
            MajorAxisEndPoint = placement.Vector(MajorAxisEndPoint);
            if (!placement.Mirrored) return;
            double start = StartParameter;
            StartParameter = -EndParameter;
            EndParameter = -start;
        }
    }

    public sealed class Spline : Entity
    {
        public int Degree { get; internal set; }
        public bool IsClosed { get; internal set; }
        public List<double> Knots { get; internal set; }
        public List<XYZ> ControlPoints { get; internal set; }
        public List<double> Weights { get; internal set; }

        /// <summary>Evaluates the (rational) B-spline at precision + 1 evenly spaced knot parameters.</summary>
        public bool TryPolygonalVertexes(int precision, out List<XYZ> vertexes)
        {
            vertexes = null;
            int count = ControlPoints.Count, degree = Degree;
            if (degree < 1 || count <= degree || Knots.Count != count + degree + 1) return false;
            double first = Knots[degree], last = Knots[count];
            if (last <= first) return false;
            vertexes = new List<XYZ>();
            for (int i = 0; i <= precision; i++) vertexes.Add(PointAt(first + (last - first) * i / precision));
            return true;
        }

        private XYZ PointAt(double t)
        {
            int span = Degree;
            while (span < ControlPoints.Count - 1 && t >= Knots[span + 1]) span++;
            var points = new double[Degree + 1, 4];
            for (int j = 0; j <= Degree; j++)
            {
                int index = span - Degree + j;
                double weight = Weights.Count == ControlPoints.Count ? Weights[index] : 1;
                points[j, 0] = ControlPoints[index].X * weight;
                points[j, 1] = ControlPoints[index].Y * weight;
                points[j, 2] = ControlPoints[index].Z * weight;
                points[j, 3] = weight;
            }
            // de Boor's algorithm on the homogeneous control points.
            for (int level = 1; level <= Degree; level++)
            {
                for (int j = Degree; j >= level; j--)
                {
                    int index = span - Degree + j;
                    double alpha = (t - Knots[index]) / (Knots[index + Degree - level + 1] - Knots[index]);
                    for (int c = 0; c < 4; c++) points[j, c] = (1 - alpha) * points[j - 1, c] + alpha * points[j, c];
                }
            }
            double w = points[Degree, 3];
            return new XYZ(points[Degree, 0] / w, points[Degree, 1] / w, points[Degree, 2] / w);
        }

        internal override void Transform(Placement placement)
        {
            ControlPoints = Map(ControlPoints, placement);
        }
    }

    public class TextEntity : Entity
    {
        public string Value { get; internal set; }
        public XYZ InsertPoint { get; internal set; }
        public double Height { get; internal set; }
        public double Rotation { get; internal set; }

        internal override void Transform(Placement placement)
        {
            InsertPoint = placement.Point(InsertPoint);
            Height *= placement.Scale;
            Rotation = placement.Angle(Rotation);
        }
    }

    public sealed class AttributeEntity : TextEntity
    {
    }

    public sealed class MText : Entity
    {
        public string Value { get; internal set; }
        public XYZ InsertPoint { get; internal set; }
        public double Height { get; internal set; }
        public double Rotation { get; internal set; }

        private static readonly Regex Codes = new Regex(@"\\P|\\~|\\[\\{}]|\\S([^;]*);|\\[ACcFfHQTWp][^;]*;|\\[LlOoKkNX]|[{}]");

        /// <summary>The text without its formatting codes; paragraph breaks become line breaks, stacks a/b.</summary>
        public string PlainText
        {
            get
            {
                return Codes.Replace(Value ?? string.Empty, delegate(Match match)
                {
                    if (match.Value == "\\P") return "\n";
                    if (match.Value == "\\~") return " ";
                    if (match.Groups[1].Success) return match.Groups[1].Value.Replace('^', '/').Replace('#', '/');
                    return match.Length == 2 && match.Value[0] == '\\' && "\\{}".IndexOf(match.Value[1]) >= 0 ? match.Value.Substring(1) : string.Empty;
                });
            }
        }

        internal override void Transform(Placement placement)
        {
            InsertPoint = placement.Point(InsertPoint);
            Height *= placement.Scale;
            Rotation = placement.Angle(Rotation);
        }
    }

    public sealed class Insert : Entity
    {
        public List<AttributeEntity> Attributes { get; internal set; }
        internal BlockRecord Block { get; set; }
        internal XYZ InsertPoint { get; set; }
        internal XYZ Scale { get; set; }
        internal double Rotation { get; set; }

        /// <summary>The block's entities placed as this insert places them; a nested insert stays an insert.</summary>
        public List<Entity> Explode()
        {
            return Place(Block.Entities, new Placement(Block.BasePoint, InsertPoint, Scale, Rotation));
        }

        internal override void Transform(Placement placement)
        {
            InsertPoint = placement.Point(InsertPoint);
            Rotation = placement.Rotation + (placement.Mirrored ? -Rotation : Rotation);
            Scale = new XYZ(Scale.X * placement.Scales.X, Scale.Y * placement.Scales.Y, Scale.Z * placement.Scales.Z);
        }
    }

    public sealed class Hatch : Entity
    {
        internal List<Entity> Boundary { get; set; }

        /// <summary>The boundary paths as entities: polyline paths as polylines, edges as lines, arcs, ellipses, splines.</summary>
        public List<Entity> Explode()
        {
            return Boundary.Select(delegate(Entity edge)
            {
                var copy = edge.Copy();
                copy.Layer = Layer;
                copy.Color = Color;
                return copy;
            }).ToList();
        }

        internal override void Transform(Placement placement)
        {
            Boundary = Place(Boundary, placement);
        }
    }

    public sealed class Dimension : Entity
    {
        public BlockRecord Block { get; internal set; }
        public XYZ DefinitionPoint { get; internal set; }
        public XYZ TextMiddlePoint { get; internal set; }
        public double TextRotation { get; internal set; }
        internal string Text { get; set; }
        internal double Measurement { get; set; }

        public string GetMeasurementText()
        {
            return string.IsNullOrEmpty(Text) ? Measurement.ToString("0.####", CultureInfo.InvariantCulture) : Text;
        }
    }

    public sealed class Leader : Entity
    {
        public List<XYZ> Vertices { get; internal set; }

        internal override void Transform(Placement placement)
        {
            Vertices = Map(Vertices, placement);
        }
    }

    public sealed class MultiLeader : Entity
    {
        public MultiLeaderObjectContextData ContextData { get; internal set; }
    }

    public sealed class MLine : Entity
    {
        public List<Vertex> Vertices { get; internal set; }

        public sealed class Vertex
        {
            public XYZ Position { get; internal set; }
        }
    }

    public sealed class Tolerance : Entity
    {
        public string Text { get; internal set; }
        public XYZ InsertionPoint { get; internal set; }

        internal override void Transform(Placement placement)
        {
            InsertionPoint = placement.Point(InsertionPoint);
        }
    }

    public class Face3D : Entity
    {
        public XYZ FirstCorner { get; internal set; }
        public XYZ SecondCorner { get; internal set; }
        public XYZ ThirdCorner { get; internal set; }
        public XYZ FourthCorner { get; internal set; }

        internal override void Transform(Placement placement)
        {
            FirstCorner = placement.Point(FirstCorner);
            SecondCorner = placement.Point(SecondCorner);
            ThirdCorner = placement.Point(ThirdCorner);
            FourthCorner = placement.Point(FourthCorner);
        }
    }

    public sealed class Solid : Face3D
    {
    }

    public sealed class Shape : Entity
    {
        public XYZ InsertionPoint { get; internal set; }
        public double Size { get; internal set; }
        public double Rotation { get; internal set; }

        internal override void Transform(Placement placement)
        {
            InsertionPoint = placement.Point(InsertionPoint);
            Size *= placement.Scale;
            Rotation = placement.Angle(Rotation);
        }
    }

    public sealed class PdfUnderlay : Entity
    {
        public List<XY> ClipBoundaryVertices { get; internal set; }
        public XYZ InsertPoint { get; internal set; }
        public double Rotation { get; internal set; }
        public double XScale { get; internal set; }
        public double YScale { get; internal set; }
    }

    public abstract class CadWipeoutBase : Entity
    {
        public XYZ InsertPoint { get; internal set; }
        public XYZ UVector { get; internal set; }
        public XYZ VVector { get; internal set; }
        public XY Size { get; internal set; }

        internal override void Transform(Placement placement)
        {
            InsertPoint = placement.Point(InsertPoint);
            UVector = placement.Vector(UVector);
            VVector = placement.Vector(VVector);
        }
    }

    public sealed class RasterImage : CadWipeoutBase
    {
    }

    public sealed class Wipeout : CadWipeoutBase
    {
    }

    /// <summary>ACIS bodies; LibreDWG gives no wires or silhouettes for them.</summary>
    public abstract class ModelerGeometry : Entity
    {
        public List<Wire> Wires { get; internal set; }
        public List<Silhouette> Silhouettes { get; internal set; }

        public sealed class Wire
        {
            public List<XYZ> Points { get; internal set; }
            public bool ApplyTransformPresent { get; internal set; }
            public double Scale { get; internal set; }
            public XYZ Translation { get; internal set; }
            public XYZ XAxis { get; internal set; }
            public XYZ YAxis { get; internal set; }
            public XYZ ZAxis { get; internal set; }
        }

        public sealed class Silhouette
        {
            public List<Wire> Wires { get; internal set; }
        }
    }

    public sealed class Solid3D : ModelerGeometry
    {
    }
}
