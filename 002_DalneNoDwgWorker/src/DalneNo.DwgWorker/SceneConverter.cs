/*
 * Walks the entities of a loaded CAD document and turns each supported kind into scene primitives
 * (polylines, text, points, shape markers, infinite lines) passed to a SceneWriter. Convert drives
 * the top-level loop; Process dispatches on entity type and recurses with a depth counter into
 * block inserts, hatch boundaries and dimension blocks. Curves are flattened to point lists,
 * bulged polyline segments are expanded into arc points, and most outlines pass through
 * WritePolyline, which drops non-finite points and caps the count. Entity counts, a per-name skip
 * tally and flags set during the walk are shared state; Convert turns the flags into warnings only
 * after its loop ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using CSMath;

namespace DalneNo.DwgWorker;

internal sealed class SceneConverter
{
    /// <summary>
    /// Process skips any entity whose depth exceeds this; top-level entities are depth 0, so
    /// content nested 13 levels down is tallied as "nested block depth".
    /// </summary>
    private const int MaxDepth = 12;
    /// <summary>
    /// Counts every visited entity, nested ones included; exceeding it marks the writer truncated.
    /// </summary>
    private const int MaxSourceEntities = 500_000;
    /// <summary>
    /// Caps points per polyline in WritePolyline, in the bulge-expansion loop and in the spline and
    /// modeler-wire takes.
    /// </summary>
    private const int MaxPointsPerCurve = 8_192;

    private readonly SceneWriter _writer;
    private readonly List<string> _warnings;
    /// <summary>
    /// Keyed case-insensitively, so names differing only in case share one count.
    /// </summary>
    private readonly Dictionary<string, int> _skipped = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null, invisible and post-truncation entities return before this is incremented.
    /// </summary>
    private int _sourceEntities;
    /// <summary>
    /// These flags are only set during the walk and read once by Convert after it, so each related
    /// warning is added at most once per call.
    /// </summary>
    private bool _projected3d;
    private bool _hatchBoundaryOnly;
    private bool _underlayBoundaryOnly;
    private bool _shapePlaceholder;
    private bool _modelerWireframe;

    /// <summary>
    /// Warnings are appended into the caller's list, and truncation state is read from and written
    /// to the caller's writer.
    /// </summary>
    internal SceneConverter(SceneWriter writer, List<string> warnings)
    {
        _writer = writer;
        _warnings = warnings;
    }

    internal int SourceEntities => _sourceEntities;
    internal IDictionary<string, int> Skipped => _skipped;

    /// <summary>
    /// The loop also stops when the writer itself reports truncation, not only when the entity
    /// limit is hit.
    /// </summary>
    internal void Convert(CadDocument document)
    {
        foreach (var entity in document.Entities)
        {
            if (_sourceEntities >= MaxSourceEntities || _writer.Truncated) break;
            Process(entity, 0);
        }

        if (_projected3d)
        {
            Program.AddWarning(_warnings, "3D coordinates were projected onto the XY plane; DalneNo's first DWG engine is a 2D preview.");
        }
        if (_hatchBoundaryOnly)
        {
            Program.AddWarning(_warnings, "HATCH entities are shown as boundaries; complex pattern fills may be simplified.");
        }
        if (_underlayBoundaryOnly)
        {
            Program.AddWarning(_warnings, "PDF underlays are represented by their DWG clipping boundary; the external PDF is not embedded in the preview.");
        }
        if (_shapePlaceholder)
        {
            Program.AddWarning(_warnings, "SHAPE entities are marked at their insertion point because external SHX glyph geometry is unavailable.");
        }
        if (_modelerWireframe)
        {
            Program.AddWarning(_warnings, "ACIS modeler entities are shown from stored DWG wire/silhouette data when available; solid surfaces are not tessellated.");
        }
        // Truncated may have been set by the writer or by Process when the entity limit was
        // crossed.
        if (_writer.Truncated)
        {
            Program.AddWarning(_warnings, "The scene reached a safety limit and was truncated instead of exhausting application memory.");
        }
    }

    private void Process(Entity? entity, int depth)
    {
        if (entity is null || entity.IsInvisible || _writer.Truncated) return;
        _sourceEntities++;
        // The increment comes before the check, so the 500,001st visited entity sets Truncated and
        // writes nothing.
        if (_sourceEntities > MaxSourceEntities) { _writer.Truncated = true; return; }
        // Entities past the depth limit are still counted toward the entity limit.
        if (depth > MaxDepth) { Skip("nested block depth"); return; }

        // A failure in one entity is caught so the rest of the document still converts; anything
        // already written for that entity stays in the scene.
        try
        {
            switch (entity)
            {
                case Line line:
                    WritePolyline(entity, new[] { Point(line.StartPoint), Point(line.EndPoint) }, false);
                    break;
                case Ray ray:
                    // The direction vector goes through Point, so a direction with a Z component
                    // also raises the projection flag.
                    _writer.WriteInfiniteLine(Point(ray.StartPoint), Point(ray.Direction), ray: true, Layer(entity), Color(entity));
                    break;
                case XLine xline:
                    _writer.WriteInfiniteLine(Point(xline.FirstPoint), Point(xline.Direction), ray: false, Layer(entity), Color(entity));
                    break;
                case LwPolyline polyline:
                    var points = new List<ScenePoint>();
                    // Lightweight polyline vertices are 2D, so Z comes from the elevation; these
                    // points bypass Point and never raise the projection flag.
                    foreach (var vertex in polyline.Vertices) points.Add(new ScenePoint(vertex.Location.X, vertex.Location.Y, polyline.Elevation));
                    WritePolyline(entity, ExpandBulges(polyline, points), polyline.IsClosed);
                    break;
                case Polyline2D polyline2D:
                    var legacy2D = polyline2D.Vertices.Select(vertex => Point(vertex.Location)).ToList();
                    // Vertices are cast to Vertex only to read their bulges, which pair by index
                    // with the points in legacy2D.
                    WritePolyline(entity, ExpandBulges(polyline2D.Vertices.Cast<Vertex>().ToList(), legacy2D, polyline2D.IsClosed), polyline2D.IsClosed);
                    break;
                case Polyline3D polyline3D:
                    WritePolyline(entity, polyline3D.Vertices.Select(vertex => Point(vertex.Location)), polyline3D.IsClosed);
                    break;
                case Arc arc:
                    // Arcs get 72 segments and full circles or ellipses 96; an ellipse is closed
                    // only when it is a full ellipse.
                    WritePolyline(entity, arc.PolygonalVertexes(72).Select(Point), false);
                    break;
                case Circle circle:
                    WritePolyline(entity, circle.PolygonalVertexes(96).Select(Point), true);
                    break;
                case Ellipse ellipse:
                    WritePolyline(entity, ellipse.PolygonalVertexes(96).Select(Point), ellipse.IsFullEllipse);
                    break;
                case Spline spline:
                    // If tessellation fails or yields null, the control polygon is drawn instead.
                    if (spline.TryPolygonalVertexes(128, out var splineVertices) && splineVertices is not null)
                        WritePolyline(entity, splineVertices.Take(MaxPointsPerCurve).Select(Point), spline.IsClosed);
                    else WritePolyline(entity, spline.ControlPoints.Take(MaxPointsPerCurve).Select(Point), spline.IsClosed);
                    break;
                case TextEntity text:
                    _writer.WriteText(text.Value, Point(text.InsertPoint), text.Height, text.Rotation, Layer(entity), Color(entity));
                    break;
                case MText text:
                    _writer.WriteText(text.PlainText, Point(text.InsertPoint), text.Height, text.Rotation, Layer(entity), Color(entity));
                    break;
                case Insert insert:
                    // Exploded block content and attributes are each processed one level deeper.
                    foreach (var exploded in insert.Explode()) Process(exploded, depth + 1);
                    foreach (var attribute in insert.Attributes) Process(attribute, depth + 1);
                    break;
                case Hatch hatch:
                    _hatchBoundaryOnly = true;
                    foreach (var boundary in hatch.Explode()) Process(boundary, depth + 1);
                    break;
                // Dimensions with a non-empty anonymous block are drawn from that block; the next
                // case is the fallback, a line from definition point to text point plus text at a
                // fixed height of 2.5.
                case Dimension dimension when dimension.Block?.Entities is { Count: > 0 }:
                    foreach (var anonymous in dimension.Block.Entities) Process(anonymous, depth + 1);
                    break;
                case Dimension dimension:
                    WritePolyline(entity, new[] { Point(dimension.DefinitionPoint), Point(dimension.TextMiddlePoint) }, false);
                    _writer.WriteText(dimension.GetMeasurementText(), Point(dimension.TextMiddlePoint), 2.5, dimension.TextRotation, Layer(entity), Color(entity));
                    break;
                case Leader leader:
                    WritePolyline(entity, leader.Vertices.Select(Point), false);
                    break;
                case MultiLeader multiLeader:
                    // A multileader without context data writes nothing but is still counted and
                    // not tallied as skipped.
                    if (multiLeader.ContextData is not null)
                    {
                        foreach (var root in multiLeader.ContextData.LeaderRoots)
                            foreach (var line in root.Lines) WritePolyline(entity, line.Points.Select(Point), false);
                        if (multiLeader.ContextData.HasTextContents)
                            _writer.WriteText(multiLeader.ContextData.TextLabel, Point(multiLeader.ContextData.TextLocation), multiLeader.ContextData.TextHeight, multiLeader.ContextData.TextRotation, Layer(entity), Color(entity));
                    }
                    break;
                case MLine multiLine:
                    WritePolyline(entity, multiLine.Vertices.Select(vertex => Point(vertex.Position)), false);
                    // This warning is added per MLINE entity, not through a flag.
                    Program.AddWarning(_warnings, "MLINE entities use their center path in the 2D preview; styled parallel strokes may be simplified.");
                    break;
                case Tolerance tolerance:
                    _writer.WriteText(tolerance.Text, Point(tolerance.InsertionPoint), 2.5, 0, Layer(entity), Color(entity));
                    break;
                case Mesh mesh:
                    foreach (var face in mesh.Faces)
                    {
                        // Out-of-range indices are dropped, so a bad index loses one corner
                        // instead of throwing.
                        var indices = face.Where(index => index >= 0 && index < mesh.Vertices.Count);
                        var meshPoints = indices.Select(index => Point(mesh.Vertices[index]));
                        WritePolyline(entity, meshPoints, true);
                    }
                    break;
                case PolygonMesh polygonMesh:
                    var grid = polygonMesh.Vertices.Select(vertex => Point(vertex.Location)).ToList();
                    // Vertices form a row-major grid of M rows by N columns; for M=2, N=3, rows
                    // use indices 0–2 and 3–5, columns use 0,3 / 1,4 / 2,5. Negative counts clamp
                    // to zero.
                    var rows = Math.Max(0, polygonMesh.MVertexCount);
                    var columns = Math.Max(0, polygonMesh.NVertexCount);
                    for (var row = 0; row < rows; row++)
                    {
                        var start = row * columns;
                        // A row is written only when all its vertices exist; columns keep whatever
                        // indices exist, and WritePolyline drops any with fewer than two points.
                        if (start + columns <= grid.Count) WritePolyline(entity, grid.Skip(start).Take(columns), false);
                    }
                    for (var column = 0; column < columns; column++)
                    {
                        var line = new List<ScenePoint>();
                        for (var row = 0; row < rows; row++)
                        {
                            var index = row * columns + column;
                            if (index < grid.Count) line.Add(grid[index]);
                        }
                        WritePolyline(entity, line, false);
                    }
                    break;
                case PolyfaceMesh polyfaceMesh:
                    var vertices = polyfaceMesh.Vertices.Select(vertex => Point(vertex.Location)).ToList();
                    foreach (var face in polyfaceMesh.Faces)
                    {
                        var indices = new[] { face.Index1, face.Index2, face.Index3, face.Index4 };
                        // Face indices are 1-based, zero marks an unused corner and a negative
                        // value still names a vertex by its magnitude; indices 1, 2, -3, 0 select
                        // vertices[0], [1], [2].
                        var faceIndices = indices.Where(index => index != 0 && Math.Abs((int)index) <= vertices.Count);
                        var facePoints = faceIndices.Select(index => vertices[Math.Abs((int)index) - 1]);
                        WritePolyline(entity, facePoints, true);
                    }
                    break;
                case Solid solid:
                    // Corners are visited 1, 2, 4, 3 here but 1, 2, 3, 4 for Face3D, so the
                    // solid's outline follows its zigzag corner order around the perimeter.
                    WritePolygon(entity, solid.FirstCorner, solid.SecondCorner, solid.FourthCorner, solid.ThirdCorner);
                    break;
                case Face3D face:
                    WritePolygon(entity, face.FirstCorner, face.SecondCorner, face.ThirdCorner, face.FourthCorner);
                    break;
                case ACadSharp.Entities.Point point:
                    _writer.WritePoint(Point(point.Location), Layer(entity), Color(entity));
                    break;
                case Shape shape:
                    _writer.WriteShape(Point(shape.InsertionPoint), shape.Size, shape.Rotation, Layer(entity), Color(entity));
                    _shapePlaceholder = true;
                    break;
                case PdfUnderlay pdf:
                    WriteUnderlayBoundary(pdf);
                    _underlayBoundaryOnly = true;
                    break;
                // The wireframe is written during pattern matching; if no wire qualifies, matching
                // continues to default and the entity is tallied as skipped.
                case ModelerGeometry modeler when WriteModelerWireframe(modeler):
                    _modelerWireframe = true;
                    break;
                case RasterImage image:
                    WriteImageBoundary(entity, image.InsertPoint, image.UVector, image.VVector, image.Size);
                    // Added once per raster image entity.
                    Program.AddWarning(_warnings, "External raster-image references are represented by their DWG boundary when the companion bitmap is unavailable.");
                    break;
                case Wipeout wipeout:
                    WriteImageBoundary(entity, wipeout.InsertPoint, wipeout.UVector, wipeout.VVector, wipeout.Size);
                    break;
                default:
                    // Falls back to the runtime type name when the entity has no object name.
                    Skip(string.IsNullOrWhiteSpace(entity.ObjectName) ? entity.GetType().Name : entity.ObjectName);
                    break;
            }
        }
        catch (Exception exception)
        {
            Skip(string.IsNullOrWhiteSpace(entity.ObjectName) ? entity.GetType().Name : entity.ObjectName);
            Program.AddWarning(_warnings, "Skipped " + entity.GetType().Name + ": " + exception.Message);
        }
    }

    private void WritePolygon(Entity entity, XYZ first, XYZ second, XYZ third, XYZ fourth)
    {
        WritePolyline(entity, new[] { Point(first), Point(second), Point(third), Point(fourth) }, true);
    }

    /// <summary>
    /// Corners are origin, origin+u·width, origin+v·height and their parallelogram completion;
    /// origin (0,0), u (1,0), v (0,1), size (4,3) gives (4,0), (0,3), (4,3). Only the origin goes
    /// through Point for the projection flag.
    /// </summary>
    private void WriteImageBoundary(Entity entity, XYZ origin, XYZ u, XYZ v, XY size)
    {
        var p0 = Point(origin);
        var p1 = new ScenePoint(origin.X + u.X * size.X, origin.Y + u.Y * size.X, origin.Z + u.Z * size.X);
        var p2 = new ScenePoint(origin.X + v.X * size.Y, origin.Y + v.Y * size.Y, origin.Z + v.Z * size.Y);
        var p3 = new ScenePoint(p1.X + p2.X - p0.X, p1.Y + p2.Y - p0.Y, p1.Z + p2.Z - p0.Z);
        // Order p0, p1, p3, p2 walks the perimeter rather than crossing the diagonal.
        WritePolyline(entity, new[] { p0, p1, p3, p2 }, true);
    }

    private void WriteUnderlayBoundary(PdfUnderlay underlay)
    {
        var boundary = underlay.ClipBoundaryVertices is null
            ? new List<XY>()
            : underlay.ClipBoundaryVertices.ToList();
        // Two clip vertices are read as opposite rectangle corners: (0,0),(2,1) becomes
        // (0,0),(2,0),(2,1),(0,1).
        if (boundary.Count == 2)
        {
            var a = boundary[0];
            var b = boundary[1];
            boundary = new List<XY>
            {
                new(a.X, a.Y), new(b.X, a.Y), new(b.X, b.Y), new(a.X, b.Y)
            };
        }
        // With no usable clip polygon a size-1 marker is drawn at the insert point.
        if (boundary.Count < 3)
        {
            _writer.WriteShape(Point(underlay.InsertPoint), 1, underlay.Rotation, Layer(underlay), Color(underlay));
            return;
        }

        // Rotation is used as radians.
        var cos = Math.Cos(underlay.Rotation);
        var sin = Math.Sin(underlay.Rotation);
        // Each vertex is scaled, rotated, then translated, with Z fixed at the insert Z: (1,0)
        // with XScale 2, rotation π/2 and insert (10,0) lands at (10,2). These points bypass the
        // projection flag.
        IEnumerable<ScenePoint> Projected() => boundary.Select(point =>
        {
            var x = point.X * underlay.XScale;
            var y = point.Y * underlay.YScale;
            return new ScenePoint(
                underlay.InsertPoint.X + x * cos - y * sin,
                underlay.InsertPoint.Y + x * sin + y * cos,
                underlay.InsertPoint.Z);
        });
        WritePolyline(underlay, Projected(), true);
    }

    /// <summary>
    /// Returns true once any wire, direct or inside a silhouette, with at least two points is
    /// written.
    /// </summary>
    private bool WriteModelerWireframe(ModelerGeometry modeler)
    {
        var written = false;
        if (modeler.Wires is not null)
        {
            foreach (var wire in modeler.Wires)
            {
                if (wire is null || wire.Points is null || wire.Points.Count < 2) continue;
                WritePolyline(modeler, wire.Points.Take(MaxPointsPerCurve).Select(point => ModelerPoint(wire, point)), false);
                written = true;
            }
        }
        if (modeler.Silhouettes is not null)
        {
            foreach (var silhouette in modeler.Silhouettes)
            {
                if (silhouette?.Wires is null) continue;
                foreach (var wire in silhouette.Wires)
                {
                    if (wire is null || wire.Points is null || wire.Points.Count < 2) continue;
                    WritePolyline(modeler, wire.Points.Take(MaxPointsPerCurve).Select(point => ModelerPoint(wire, point)), false);
                    written = true;
                }
            }
        }

        return written;
    }

    private ScenePoint ModelerPoint(ModelerGeometry.Wire? wire, XYZ point)
    {
        // Applies translation + scale·(axes × point); a near-zero scale counts as 1. Axes
        // X=(0,1,0), Y=(-1,0,0), Z=(0,0,1), scale 2, translation (5,0,0) map (1,0,0) to (5,2,0).
        // Only untransformed points reach Point and the projection flag.
        if (wire is null || !wire.ApplyTransformPresent) return Point(point);
        var scale = Math.Abs(wire.Scale) < 1e-12 ? 1 : wire.Scale;
        return new ScenePoint(
            wire.Translation.X + scale * (wire.XAxis.X * point.X + wire.YAxis.X * point.Y + wire.ZAxis.X * point.Z),
            wire.Translation.Y + scale * (wire.XAxis.Y * point.X + wire.YAxis.Y * point.Y + wire.ZAxis.Y * point.Z),
            wire.Translation.Z + scale * (wire.XAxis.Z * point.X + wire.YAxis.Z * point.Y + wire.ZAxis.Z * point.Z));
    }

    /// <summary>
    /// Bulge i bends the segment from vertex i to vertex i+1.
    /// </summary>
    private IEnumerable<ScenePoint> ExpandBulges(LwPolyline polyline, IList<ScenePoint> source)
    {
        var bulges = polyline.Vertices.Select(vertex => vertex.Bulge).ToList();
        return ExpandBulges(bulges, source, polyline.IsClosed);
    }

    private IEnumerable<ScenePoint> ExpandBulges(IList<Vertex> vertices, IList<ScenePoint> source, bool closed)
    {
        var bulges = vertices.Select(vertex => vertex.Bulge).ToList();
        return ExpandBulges(bulges, source, closed);
    }

    private IEnumerable<ScenePoint> ExpandBulges(IList<double> bulges, IList<ScenePoint> source, bool closed)
    {
        // Fewer than two points are returned unchanged; WritePolyline then discards them.
        if (source.Count < 2) return source;
        var output = new List<ScenePoint> { source[0] };
        // A closed outline adds the wrap-around segment from last to first via the modulo below;
        // missing bulges count as 0.
        var segmentCount = closed ? source.Count : source.Count - 1;
        // The cap is checked only between segments, so one arc can overshoot it; WritePolyline
        // trims the excess.
        for (var index = 0; index < segmentCount && output.Count < MaxPointsPerCurve; index++)
        {
            var start = source[index];
            var end = source[(index + 1) % source.Count];
            var bulge = index < bulges.Count ? bulges[index] : 0;
            if (Math.Abs(bulge) < 1e-10)
            {
                output.Add(end);
                continue;
            }

            AppendBulge(output, start, end, bulge);
        }

        return output;
    }

    private static void AppendBulge(ICollection<ScenePoint> result, ScenePoint start, ScenePoint end, double bulge)
    {
        // Included angle is 4·atan(bulge) and radius is chord / (2·sin(θ/2)); from (0,0) to (2,0)
        // with bulge 1, θ=π, radius 1 and center (1,0).
        var theta = 4 * Math.Atan(bulge);
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var chord = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length chord or a negligible angle degrades to a straight segment.
        if (chord <= 1e-12 || Math.Abs(theta) <= 1e-12) { result.Add(end); return; }
        var radius = chord / (2 * Math.Sin(Math.Abs(theta) / 2));
        var halfChord = chord / 2;
        var distance = Math.Sqrt(Math.Max(0, radius * radius - halfChord * halfChord));
        // Side picks which side of the chord holds the center; majorArc flips it for arcs wider
        // than 180°.
        var side = bulge > 0 ? 1 : -1;
        var majorArc = Math.Abs(theta) > Math.PI ? -1 : 1;
        var centerX = (start.X + end.X) / 2 - dy / chord * distance * side * majorArc;
        var centerY = (start.Y + end.Y) / 2 + dx / chord * distance * side * majorArc;
        var startAngle = Math.Atan2(start.Y - centerY, start.X - centerX);
        var endAngle = Math.Atan2(end.Y - centerY, end.X - centerX);
        // Unwrapping makes positive bulges sweep counterclockwise and negative ones clockwise; in
        // the bulge-1 example the sweep runs π to 2π through (1,-1).
        if (bulge > 0 && endAngle < startAngle) endAngle += Math.PI * 2;
        if (bulge < 0 && endAngle > startAngle) endAngle -= Math.PI * 2;
        // About 72 steps per full turn, at least 3; the bulge-1 example gets 36. Step 0 is omitted
        // because the previous segment already ended at start, and Z is interpolated linearly.
        var steps = Math.Max(3, (int)Math.Ceiling(72 * Math.Abs(endAngle - startAngle) / (Math.PI * 2)));
        for (var step = 1; step <= steps; step++)
        {
            var fraction = (double)step / steps;
            var angle = startAngle + (endAngle - startAngle) * fraction;
            result.Add(new ScenePoint(centerX + radius * Math.Cos(angle), centerY + radius * Math.Sin(angle), start.Z + (end.Z - start.Z) * fraction));
        }
    }

    private void WritePolyline(Entity entity, IEnumerable<ScenePoint> points, bool closed)
    {
        // Non-finite points are dropped before the cap, and the lazy sequence is enumerated only
        // once.
        var materialized = points.Where(point => point.IsFinite).Take(MaxPointsPerCurve).ToList();
        if (materialized.Count < 2) return;
        _writer.WritePolyline(materialized, closed, Layer(entity), Color(entity));
    }

    /// <summary>
    /// Any |Z| above 1e-7 raises the projection flag, though Z is still kept in the point.
    /// </summary>
    private ScenePoint Point(XYZ point) { if (Math.Abs(point.Z) > 1e-7) _projected3d = true; return new ScenePoint(point.X, point.Y, point.Z); }
    /// <summary>
    /// A missing or blank layer name maps to "0".
    /// </summary>
    private string Layer(Entity entity) { return entity.Layer is not null && !string.IsNullOrWhiteSpace(entity.Layer.Name) ? entity.Layer.Name : "0"; }
    /// <summary>
    /// Formats the active color as #RRGGBB, e.g. R=255, G=0, B=128 gives "#FF0080"; any failure
    /// falls back to white.
    /// </summary>
    private string Color(Entity entity) { try { var color = entity.GetActiveColor(); return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B); } catch { return "#FFFFFF"; } }
    /// <summary>
    /// A missing key leaves count at 0, so the first skip stores 1.
    /// </summary>
    private void Skip(string name) { _skipped.TryGetValue(name, out var count); _skipped[name] = count + 1; }
}
