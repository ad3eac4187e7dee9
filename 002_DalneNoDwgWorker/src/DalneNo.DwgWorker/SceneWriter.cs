/*
 * Streams a drawing's entities out as one JSON document. Begin writes the header and opens the
 * entities array, and each Write method appends one entity object. Finish closes the array and
 * appends bounds, statistics, skip counts and warnings, so calls must go in that order before
 * Dispose. All writes share running counters, a first-entity flag that places commas, and an X/Y
 * bounding box grown by Include. Once an entity, point or byte cap is hit, Truncated is set and
 * every later entity is dropped without error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DalneNo.DwgWorker
{
    /// <summary>
    /// Z is carried here, but IsFinite checks only X and Y, and no output method writes Z.
    /// </summary>
    internal struct ScenePoint
    {
        internal readonly double X;
        internal readonly double Y;
        internal readonly double Z;

        internal ScenePoint(double x, double y, double z) { X = x; Y = y; Z = z; }
        internal bool IsFinite { get { return !double.IsNaN(X) && !double.IsInfinity(X) && !double.IsNaN(Y) && !double.IsInfinity(Y); } }
    }

    internal sealed class SceneWriter : IDisposable
    {
        /// <summary>
        /// Output caps checked by CanWrite before each entity; the 256L literal keeps the byte
        /// product in long arithmetic.
        /// </summary>
        private const int MaxOutputEntities = 500000;
        private const long MaxOutputPoints = 3000000;
        private const long MaxOutputBytes = 256L * 1024 * 1024;

        private readonly StreamWriter _writer;
        private readonly FileStream _stream;
        /// <summary>
        /// Shared with the caller and read only in Finish, so any warning added before Finish
        /// appears in the output.
        /// </summary>
        private readonly List<string> _warnings;

        private bool _firstEntity = true;
        private bool _finished;

        /// <summary>
        /// Empty-box sentinels: the first finite point replaces them, and Finish treats a _minX
        /// still at positive infinity as "nothing drawn".
        /// </summary>
        private double _minX = double.PositiveInfinity;
        private double _minY = double.PositiveInfinity;
        private double _maxX = double.NegativeInfinity;
        private double _maxY = double.NegativeInfinity;

        internal SceneWriter(FileStream stream, List<string> warnings)
        {
            _stream = stream;
            _warnings = warnings;
            // UTF8Encoding(false) emits no byte-order mark, so the file begins directly with the
            // opening brace.
            _writer = new StreamWriter(stream, new UTF8Encoding(false), 65536);
        }

        internal int DrawnEntities { get; private set; }
        internal long OutputPoints { get; private set; }
        /// <summary>
        /// Settable from outside so the caller can also mark the output incomplete; once true,
        /// CanWrite rejects every further entity.
        /// </summary>
        internal bool Truncated { get; set; }

        internal void Begin(ACadSharp.Header.CadHeader header)
        {
            _writer.Write("{\"schema\":1,\"sourceFormat\":\"DWG\",\"parser\":\"ACadSharp 3.7.1\",");
            _writer.Write("\"dwgVersion\":");
            // A null header is recorded as the string "unknown" rather than failing.
            WriteString(header == null ? "unknown" : header.VersionString);
            _writer.Write(",\"entities\":[");
        }

        internal void WritePolyline(IList<ScenePoint> points, bool closed, string layer, string color)
        {
            // The whole point list counts against the cap, so a polyline that would cross it is
            // dropped entirely rather than cut short.
            if (!CanWrite(points.Count)) return;
            PrefixEntity();
            _writer.Write("{\"kind\":\"polyline\",\"layer\":"); WriteString(layer);
            _writer.Write(",\"color\":"); WriteString(color);
            _writer.Write(",\"closed\":"); _writer.Write(closed ? "true" : "false");
            _writer.Write(",\"points\":[");
            for (int i = 0; i < points.Count; i++)
            {
                if (i > 0) _writer.Write(',');
                _writer.Write('[');
                Number(points[i].X);
                _writer.Write(',');
                Number(points[i].Y);
                _writer.Write(']');
                // A NaN or infinite coordinate is written as 0 by Number but left out of the
                // bounds by Include.
                Include(points[i]);
            }
            _writer.Write("]}");
            DrawnEntities++;
            OutputPoints += points.Count;
        }

        internal void WriteText(string value, ScenePoint point, double height, double rotation, string layer, string color)
        {
            if (string.IsNullOrWhiteSpace(value) || !point.IsFinite || !CanWrite(1)) return;
            // Long text is cut to 32768 characters plus an ellipsis, giving 32769 characters in
            // total.
            if (value.Length > 32768) value = value.Substring(0, 32768) + "…";
            PrefixEntity();
            _writer.Write("{\"kind\":\"text\",\"layer\":"); WriteString(layer);
            _writer.Write(",\"color\":"); WriteString(color);
            _writer.Write(",\"text\":"); WriteString(value);
            _writer.Write(",\"x\":"); Number(point.X);
            _writer.Write(",\"y\":"); Number(point.Y);
            _writer.Write(",\"height\":"); Number(Math.Max(0.01, Math.Abs(height)));
            _writer.Write(",\"rotation\":"); Number(rotation);
            _writer.Write('}');
            Include(point);
            // The extent is an estimate of one height unit per character, capped at 80 characters.
            // For example, height 2.5 with 10 characters at (0,0) widens the bounds to (25,2.5).
            // Height 0.2 uses 1 instead, giving (10,1).
            Include(new ScenePoint(point.X + Math.Max(height, 1) * Math.Min(value.Length, 80), point.Y + Math.Max(height, 1), 0));
            DrawnEntities++;
            OutputPoints++;
        }

        internal void WritePoint(ScenePoint point, string layer, string color)
        {
            if (!point.IsFinite || !CanWrite(1)) return;
            PrefixEntity();
            _writer.Write("{\"kind\":\"point\",\"layer\":"); WriteString(layer);
            _writer.Write(",\"color\":"); WriteString(color);
            _writer.Write(",\"x\":"); Number(point.X);
            _writer.Write(",\"y\":"); Number(point.Y);
            _writer.Write('}');
            Include(point);
            DrawnEntities++;
            OutputPoints++;
        }

        internal void WriteInfiniteLine(ScenePoint point, ScenePoint direction, bool ray, string layer, string color)
        {
            // A direction with both components under 1e-12 has no usable heading and is skipped;
            // the line counts as two points against the cap.
            if (!point.IsFinite || !direction.IsFinite || (Math.Abs(direction.X) < 1e-12 && Math.Abs(direction.Y) < 1e-12) || !CanWrite(2)) return;
            PrefixEntity();
            _writer.Write("{\"kind\":\"infiniteLine\",\"layer\":"); WriteString(layer);
            _writer.Write(",\"color\":"); WriteString(color);
            _writer.Write(",\"ray\":"); _writer.Write(ray ? "true" : "false");
            _writer.Write(",\"x\":"); Number(point.X);
            _writer.Write(",\"y\":"); Number(point.Y);
            _writer.Write(",\"dx\":"); Number(direction.X);
            _writer.Write(",\"dy\":"); Number(direction.Y);
            _writer.Write('}');
            // Only the base point enters the bounds, since the line has no far end.
            Include(point);
            DrawnEntities++;
            OutputPoints += 2;
        }

        internal void WriteShape(ScenePoint point, double size, double rotation, string layer, string color)
        {
            if (!point.IsFinite || !CanWrite(1)) return;
            // Size is made positive with a floor of 0.01, so -3 becomes 3 and 0 becomes 0.01; the
            // bounds then take a box of ±size around the point.
            size = Math.Max(0.01, Math.Abs(size));
            PrefixEntity();
            _writer.Write("{\"kind\":\"shape\",\"layer\":"); WriteString(layer);
            _writer.Write(",\"color\":"); WriteString(color);
            _writer.Write(",\"x\":"); Number(point.X);
            _writer.Write(",\"y\":"); Number(point.Y);
            _writer.Write(",\"size\":"); Number(size);
            _writer.Write(",\"rotation\":"); Number(rotation);
            _writer.Write('}');
            Include(new ScenePoint(point.X - size, point.Y - size, 0));
            Include(new ScenePoint(point.X + size, point.Y + size, 0));
            DrawnEntities++;
            OutputPoints++;
        }

        internal void Finish(SceneConverter converter)
        {
            _writer.Write("],\"bounds\":{");
            // With nothing drawn, the bounds default to -1..1 so readers still get a non-empty
            // box.
            if (double.IsPositiveInfinity(_minX)) { _minX = _minY = -1; _maxX = _maxY = 1; }
            _writer.Write("\"minX\":"); Number(_minX);
            _writer.Write(",\"minY\":"); Number(_minY);
            _writer.Write(",\"maxX\":"); Number(_maxX);
            _writer.Write(",\"maxY\":"); Number(_maxY);
            _writer.Write("},\"stats\":{");
            _writer.Write("\"sourceEntities\":" + converter.SourceEntities.ToString(CultureInfo.InvariantCulture));
            _writer.Write(",\"drawnEntities\":" + DrawnEntities.ToString(CultureInfo.InvariantCulture));
            _writer.Write(",\"points\":" + OutputPoints.ToString(CultureInfo.InvariantCulture));
            _writer.Write(",\"truncated\":" + (Truncated ? "true" : "false"));
            _writer.Write(",\"skipped\":{");
            bool first = true;
            // Skipped kinds are listed by count, highest first, with ties ordered by key so the
            // output is stable from run to run.
            foreach (KeyValuePair<string, int> item in converter.Skipped.OrderByDescending(delegate(KeyValuePair<string, int> value) { return value.Value; }).ThenBy(delegate(KeyValuePair<string, int> value) { return value.Key; }))
            {
                if (!first) _writer.Write(',');
                first = false;
                WriteString(item.Key);
                _writer.Write(':');
                _writer.Write(item.Value.ToString(CultureInfo.InvariantCulture));
            }
            // Closes the skipped object and then the stats object before the warnings array.
            _writer.Write("}},\"warnings\":[");
            for (int i = 0; i < _warnings.Count; i++)
            {
                if (i > 0) _writer.Write(',');
                WriteString(_warnings[i]);
            }
            _writer.Write("]}");
            _writer.Flush();
            // Marks completion so Dispose skips its own flush.
            _finished = true;
        }

        private bool CanWrite(int newPoints)
        {
            if (Truncated) return false;
            // Flushing first makes _stream.Position count all text written so far. The byte cap is
            // measured before the new entity, so the file can end above it by one entity plus the
            // Finish trailer.
            _writer.Flush();
            if (DrawnEntities >= MaxOutputEntities || OutputPoints + newPoints > MaxOutputPoints || _stream.Position > MaxOutputBytes)
            {
                Truncated = true;
                return false;
            }
            return true;
        }

        private void PrefixEntity()
        {
            if (!_firstEntity) _writer.Write(',');
            _firstEntity = false;
        }

        private void Include(ScenePoint point)
        {
            if (!point.IsFinite) return;
            _minX = Math.Min(_minX, point.X);
            _minY = Math.Min(_minY, point.Y);
            _maxX = Math.Max(_maxX, point.X);
            _maxY = Math.Max(_maxY, point.Y);
        }

        private void Number(double value)
        {
            // Non-finite values become 0 so the output stays valid JSON.
            if (double.IsNaN(value) || double.IsInfinity(value)) value = 0;
            // The "R" format with the invariant culture gives round-trip digits and a dot decimal
            // separator.
            _writer.Write(value.ToString("R", CultureInfo.InvariantCulture));
        }

        private void WriteString(string value)
        {
            // Null layer, color or text is written as an empty string.
            value = value ?? string.Empty;
            _writer.Write('"');
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '"': _writer.Write("\\\""); break;
                    case '\\': _writer.Write("\\\\"); break;
                    case '\b': _writer.Write("\\b"); break;
                    case '\f': _writer.Write("\\f"); break;
                    case '\n': _writer.Write("\\n"); break;
                    case '\r': _writer.Write("\\r"); break;
                    case '\t': _writer.Write("\\t"); break;
                    default:
                        if (ch < ' ') _writer.Write("\\u" + ((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                        else _writer.Write(ch);
                        break;
                }
            }
            _writer.Write('"');
        }

        public void Dispose()
        {
            if (!_finished) _writer.Flush();
            // Disposing the StreamWriter also closes the FileStream passed to the constructor.
            _writer.Dispose();
        }
    }
}
