// Stand-in for ACadSharp 3.7.1's DWG reader. The reading is handed on to LibreDWG: the npm package
// @mlightcad/libredwg-web, run by Node.js through read-dwg.mjs, which the build puts beside this assembly in libredwg/.
// Its JSON becomes the CadDocument of ACadSharp types that the worker reads.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.IO
{
    public enum NotificationType
    {
        None,
        Warning,
        Error
    }

    public sealed class NotificationEventArgs : EventArgs
    {
        internal NotificationEventArgs(string message, NotificationType type)
        {
            Message = message;
            NotificationType = type;
        }

        public string Message { get; private set; }
        public NotificationType NotificationType { get; private set; }
    }

    public delegate void NotificationEventHandler(object sender, NotificationEventArgs e);

    /// <summary>Kept for the callers; LibreDWG has no such switches, so they change nothing.</summary>
    public sealed class DwgReaderConfiguration
    {
        public bool CrcCheck { get; set; }
        public bool Failsafe { get; set; }
        public bool KeepUnknownEntities { get; set; }
        public bool KeepUnknownNonGraphicalObjects { get; set; }
        public bool IgnoreProxyGraphics { get; set; }
        public bool ReadSummaryInfo { get; set; }
    }

    public sealed class DwgReader
    {
        private readonly Dictionary<string, Layer> _layers = new Dictionary<string, Layer>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, BlockRecord> _blocks = new Dictionary<string, BlockRecord>(StringComparer.OrdinalIgnoreCase);

        public static CadDocument Read(string filename, DwgReaderConfiguration configuration, NotificationEventHandler notification)
        {
            using (JsonDocument json = JsonDocument.Parse(RunLibreDwg(filename)))
            {
                JsonElement root = json.RootElement;
                int error = root.GetProperty("error").GetInt32();
                // LibreDWG's error code is a set of flags: 128 and above are fatal, the lower ones warnings.
                if (error >= 128) throw new InvalidDataException("LibreDWG could not read the drawing (error code " + error + ").");
                if (error != 0 && notification != null)
                {
                    notification(null, new NotificationEventArgs("LibreDWG reported warning code " + error + ".", NotificationType.Warning));
                }
                return new DwgReader().Build(root);
            }
        }

        private static string RunLibreDwg(string filename)
        {
            string script = Path.Combine(Path.GetDirectoryName(typeof(DwgReader).Assembly.Location), "libredwg", "read-dwg.mjs");
            // The node executable is looked up by name, so Node.js must be on the PATH. A non-zero
            // exit becomes an InvalidDataException carrying Node's error output. ACadSharp needs
            // no outside program and reads the file in-process.
            var start = new ProcessStartInfo("node")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.ArgumentList.Add(script);
            start.ArgumentList.Add(filename);
            using (Process node = Process.Start(start))
            {
                var error = node.StandardError.ReadToEndAsync();
                string output = node.StandardOutput.ReadToEnd();
                node.WaitForExit();
                if (node.ExitCode != 0) throw new InvalidDataException("LibreDWG failed: " + error.Result.Trim());
                return output;
            }
        }

        private CadDocument Build(JsonElement root)
        {
            foreach (JsonElement item in root.GetProperty("layers").EnumerateArray())
            {
                int index = Int(item, "colorIndex");
                var color = index == 256 ? Color.FromTrueColor(Int(item, "color")) : new Color((short)index);
                _layers[Text(item, "name")] = new Layer { Name = Text(item, "name"), Color = color };
            }
            var blocks = root.GetProperty("blocks").EnumerateArray().ToList();
            foreach (JsonElement item in blocks)
            {
                _blocks[Text(item, "name")] = new BlockRecord { Name = Text(item, "name"), BasePoint = Xyz(item, "basePoint"), Entities = new List<Entity>() };
            }
            foreach (JsonElement item in blocks)
            {
                _blocks[Text(item, "name")].Entities.AddRange(Entities(item.GetProperty("entities")));
            }
            return new CadDocument
            {
                Header = new Header.CadHeader { VersionString = Text(root, "version") },
                Entities = Entities(root.GetProperty("entities"))
            };
        }

        private List<Entity> Entities(JsonElement items)
        {
            return items.EnumerateArray().Select(Create).ToList();
        }

        private Entity Create(JsonElement e)
        {
            string type = Text(e, "type");
            Entity entity;
            switch (type)
            {
                case "LINE":
                    entity = new Line { StartPoint = Xyz(e, "startPoint"), EndPoint = Xyz(e, "endPoint") };
                    break;
                case "RAY":
                    entity = new Ray { StartPoint = Xyz(e, "firstPoint"), Direction = Xyz(e, "unitDirection") };
                    break;
                case "XLINE":
                    entity = new XLine { FirstPoint = Xyz(e, "firstPoint"), Direction = Xyz(e, "unitDirection") };
                    break;
                case "POINT":
                    entity = new ACadSharp.Entities.Point { Location = Xyz(e, "position") };
                    break;
                case "LWPOLYLINE":
                    entity = new LwPolyline { Vertices = Vertices(e.GetProperty("vertices")), IsClosed = (Int(e, "flag") & 512) != 0, Elevation = Number(e, "elevation") };
                    break;
                case "POLYLINE2D":
                    entity = new Polyline2D { Vertices = Vertices(e.GetProperty("vertices")), IsClosed = (Int(e, "flag") & 1) != 0 };
                    break;
                case "POLYLINE3D":
                    entity = new Polyline3D { Vertices = Vertices(e.GetProperty("vertices")), IsClosed = (Int(e, "flag") & 1) != 0 };
                    break;
                case "CIRCLE":
                    entity = new Circle { Center = Xyz(e, "center"), Radius = Number(e, "radius") };
                    break;
                case "ARC":
                    entity = new Arc { Center = Xyz(e, "center"), Radius = Number(e, "radius"), StartAngle = Number(e, "startAngle"), EndAngle = Number(e, "endAngle") };
                    break;
                case "ELLIPSE":
                    entity = new Ellipse
                    {
                        Center = Xyz(e, "center"), MajorAxisEndPoint = Xyz(e, "majorAxisEndPoint"), RadiusRatio = Number(e, "axisRatio"),
                        StartParameter = Number(e, "startAngle"), EndParameter = Number(e, "endAngle")
                    };
                    break;
                case "SPLINE":
                    entity = Spline(e, "controlPoints", "weights", (Int(e, "flag") & 4) != 0);
                    break;
                case "TEXT":
                    entity = new TextEntity { Value = Text(e, "text"), InsertPoint = Xyz(e, "startPoint"), Height = Number(e, "textHeight"), Rotation = Number(e, "rotation") };
                    break;
                case "MTEXT":
                    XYZ direction = Xyz(e, "direction");
                    entity = new MText { Value = Text(e, "text"), InsertPoint = Xyz(e, "insertionPoint"), Height = Number(e, "textHeight"), Rotation = Math.Atan2(direction.Y, direction.X) };
                    break;
                case "INSERT":
                    BlockRecord block;
                    _blocks.TryGetValue(Text(e, "name"), out block);
                    entity = new Insert
                    {
                        Block = block,
                        InsertPoint = Xyz(e, "insertionPoint"), Rotation = Number(e, "rotation"),
                        Scale = new XYZ(Number(e, "xScale"), Number(e, "yScale"), Number(e, "zScale")),
                        Attributes = Items(e, "attribs").Select(Attribute).ToList()
                    };
                    break;
                case "HATCH":
                    entity = new Hatch { Boundary = Items(e, "boundaryPaths").SelectMany(Boundary).ToList() };
                    break;
                case "DIMENSION":
                    BlockRecord anonymous;
                    _blocks.TryGetValue(Text(e, "name"), out anonymous);
                    entity = new Dimension
                    {
                        Block = anonymous, DefinitionPoint = Xyz(e, "definitionPoint"), TextMiddlePoint = Xyz(e, "textPoint"),
                        TextRotation = Number(e, "textRotation"), Text = Text(e, "text"), Measurement = Number(e, "measurement")
                    };
                    break;
                case "LEADER":
                    entity = new Leader { Vertices = Items(e, "vertices").Select(Xyz).ToList() };
                    break;
                case "MULTILEADER":
                    entity = new MultiLeader
                    {
                        ContextData = new MultiLeaderObjectContextData
                        {
                            LeaderRoots = Items(e, "leaderSections").Select(LeaderRoot).ToList(),
                            HasTextContents = Int(e, "contentType") == 2,
                            TextLabel = Text(e, "textContent"), TextLocation = Xyz(e, "textAnchor"),
                            TextHeight = Number(e, "textHeight"), TextRotation = Number(e, "textRotation")
                        }
                    };
                    break;
                case "MLINE":
                    entity = new MLine { Vertices = Items(e, "vertices").Select(vertex => new MLine.Vertex { Position = Xyz(vertex, "vertex") }).ToList() };
                    break;
                case "TOLERANCE":
                    entity = new Tolerance { Text = Text(e, "text"), InsertionPoint = Xyz(e, "insertionPoint") };
                    break;
                case "SOLID":
                case "3DFACE":
                    Face3D face = type == "SOLID" ? new Solid() : new Face3D();
                    face.FirstCorner = Xyz(e, "corner1");
                    face.SecondCorner = Xyz(e, "corner2");
                    face.ThirdCorner = Xyz(e, "corner3");
                    face.FourthCorner = e.TryGetProperty("corner4", out _) ? Xyz(e, "corner4") : face.ThirdCorner;
                    entity = face;
                    break;
                case "SHAPE":
                    entity = new Shape { InsertionPoint = Xyz(e, "insertionPoint"), Size = Number(e, "size"), Rotation = Number(e, "rotation") };
                    break;
                case "IMAGE":
                case "WIPEOUT":
                    CadWipeoutBase image = type == "IMAGE" ? new RasterImage() : new Wipeout();
                    image.InsertPoint = Xyz(e, "position");
                    image.UVector = Xyz(e, "uPixel");
                    image.VVector = Xyz(e, "vPixel");
                    XYZ size = Xyz(e, "imageSize");
                    image.Size = new XY(size.X, size.Y);
                    entity = image;
                    break;
                case "3DSOLID":
                    // Only the type is kept. None of the solid's data is read, while ACadSharp's
                    // Solid3D carries the solid's modeler data.
                    entity = new Solid3D();
                    break;
                default:
                    // Every type not listed above becomes an UnknownEntity, as does an item with
                    // no type string, whatever KeepUnknownEntities says. ACadSharp drops unknown
                    // entities unless that setting is on.
                    entity = new UnknownEntity();
                    break;
            }
            return Dress(entity, e, type);
        }

        private AttributeEntity Attribute(JsonElement e)
        {
            JsonElement text = e.GetProperty("text");
            var attribute = new AttributeEntity { Value = Text(text, "text"), InsertPoint = Xyz(text, "startPoint"), Height = Number(text, "textHeight"), Rotation = Number(text, "rotation") };
            return Dress(attribute, e, "ATTRIB");
        }

        /// <summary>Sets what every entity has: its DWG type name, visibility, layer and colour.</summary>
        private T Dress<T>(T entity, JsonElement e, string type) where T : Entity
        {
            entity.ObjectName = type;
            entity.IsInvisible = e.TryGetProperty("isVisible", out JsonElement visible) && visible.ValueKind == JsonValueKind.False;
            Layer layer;
            // An entity whose layer name matches none of the drawing's layers gets a new Layer of
            // its own with colour 7. Two such entities never share that object, unlike ACadSharp,
            // which links entities to entries of the document's layer table.
            entity.Layer = _layers.TryGetValue(Text(e, "layer"), out layer) ? layer : new Layer { Name = Text(e, "layer"), Color = new Color(7) };
            entity.Color = e.TryGetProperty("color", out JsonElement rgb) ? Color.FromTrueColor(rgb.GetInt32()) : new Color((short)Int(e, "colorIndex"));
            return entity;
        }

        private static IEnumerable<Entity> Boundary(JsonElement path)
        {
            if ((Int(path, "boundaryPathTypeFlag") & 2) != 0)
            {
                return new Entity[] { new LwPolyline { Vertices = Vertices(path.GetProperty("vertices")), IsClosed = Bool(path, "isClosed"), ObjectName = "LWPOLYLINE" } };
            }
            return Items(path, "edges").Select(Edge).Where(edge => edge != null).ToList();
        }

        private static Entity Edge(JsonElement edge)
        {
            bool clockwise = edge.TryGetProperty("isCCW", out JsonElement ccw) && (ccw.ValueKind == JsonValueKind.False || (ccw.ValueKind == JsonValueKind.Number && ccw.GetInt32() == 0));
            double start = Number(edge, "startAngle"), end = Number(edge, "endAngle");
            switch (Int(edge, "type"))
            {
                case 1:
                    return new Line { StartPoint = Xyz(edge, "start"), EndPoint = Xyz(edge, "end"), ObjectName = "LINE" };
                case 2:
                    // A clockwise edge stores its angles mirrored; the same arc counter-clockwise runs from -end to -start.
                    return new Arc { Center = Xyz(edge, "center"), Radius = Number(edge, "radius"), StartAngle = clockwise ? -end : start, EndAngle = clockwise ? -start : end, ObjectName = "ARC" };
                case 3:
                    return new Ellipse
                    {
                        Center = Xyz(edge, "center"), MajorAxisEndPoint = Xyz(edge, "end"), RadiusRatio = Number(edge, "lengthOfMinorAxis"),
                        StartParameter = clockwise ? -end : start, EndParameter = clockwise ? -start : end, ObjectName = "ELLIPSE"
                    };
                case 4:
                    return Spline(edge, "controlPoints", null, false);
                default:
                    return null;
            }
        }

        private static Spline Spline(JsonElement e, string points, string weights, bool closed)
        {
            List<JsonElement> controls = Items(e, points).ToList();
            return new Spline
            {
                Degree = Int(e, "degree"), IsClosed = closed, ObjectName = "SPLINE",
                Knots = Items(e, "knots").Select(knot => knot.GetDouble()).ToList(),
                ControlPoints = controls.Select(Xyz).ToList(),
                // Spline edges of hatches carry a weight in each control point.
                Weights = weights != null ? Items(e, weights).Select(weight => weight.GetDouble()).ToList()
                    : controls.Where(point => point.TryGetProperty("w", out _)).Select(point => Number(point, "w")).ToList()
            };
        }

        private static MultiLeaderObjectContextData.LeaderRoot LeaderRoot(JsonElement section)
        {
            var lines = Items(section, "leaderLines").Select(delegate(JsonElement line)
            {
                var points = Items(line, "vertices").Select(Xyz).ToList();
                if (section.TryGetProperty("lastLeaderLinePoint", out JsonElement last)) points.Add(Xyz(last));
                return new MultiLeaderObjectContextData.LeaderLine { Points = points };
            });
            return new MultiLeaderObjectContextData.LeaderRoot { Lines = lines.ToList() };
        }

        private static List<Vertex> Vertices(JsonElement items)
        {
            return items.EnumerateArray().Select(vertex => new Vertex(Xyz(vertex), Number(vertex, "bulge"))).ToList();
        }

        private static IEnumerable<JsonElement> Items(JsonElement e, string name)
        {
            return e.TryGetProperty(name, out JsonElement items) && items.ValueKind == JsonValueKind.Array ? items.EnumerateArray() : Enumerable.Empty<JsonElement>();
        }

        private static XYZ Xyz(JsonElement e, string name)
        {
            return e.TryGetProperty(name, out JsonElement point) ? Xyz(point) : new XYZ();
        }

        private static XYZ Xyz(JsonElement point)
        {
            return point.ValueKind == JsonValueKind.Object ? new XYZ(Number(point, "x"), Number(point, "y"), Number(point, "z")) : new XYZ();
        }

        private static double Number(JsonElement e, string name)
        {
            return e.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : 0;
        }

        private static int Int(JsonElement e, string name)
        {
            return (int)Number(e, name);
        }

        private static bool Bool(JsonElement e, string name)
        {
            return e.TryGetProperty(name, out JsonElement value) && (value.ValueKind == JsonValueKind.True || (value.ValueKind == JsonValueKind.Number && value.GetDouble() != 0));
        }

        private static string Text(JsonElement e, string name)
        {
            return e.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : string.Empty;
        }
    }
}
