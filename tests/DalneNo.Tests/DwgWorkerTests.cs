/*
 * Runs the built DWG worker through dotnet on a sample drawing and reads back the JSON scene it
 * writes, checking its version, entity count, kinds, colors, texts and geometry. A second test
 * gives it a text file, a cut-short copy of the sample and a bare flag. For each it expects the
 * matching exit code, a message on the error stream and no scene file left behind. Points pulls
 * each item's coordinates, and Near compares them to within 0.01.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace DalneNo.Tests
{
    public class DwgWorkerTests
    {
        private static readonly string Worker = Programs.Built("002_DalneNoDwgWorker/src/DalneNo.DwgWorker", "net10.0", "galsazo.dll");

        /// <summary>
        /// Keeps only the first two numbers of each point, so any third coordinate is ignored.
        /// </summary>
        private static double[][] Points(JsonElement item)
        {
            return item.GetProperty("points").EnumerateArray().Select(p => new[] { p[0].GetDouble(), p[1].GetDouble() }).ToArray();
        }

        [Fact]
        public void TurnsTheSampleDrawingIntoAScene()
        {
            string scene = Path.Combine(Programs.NewFolder(), "sample.json");
            Outcome run = Programs.Run(Programs.Root, "dotnet", Worker, "--input", Programs.Data("sample.dwg"), "--output", scene);
            Assert.Equal(0, run.Code);
            Assert.Equal("DWG scene created: " + scene, run.Output.Trim());

            using (JsonDocument json = JsonDocument.Parse(File.ReadAllText(scene)))
            {
                JsonElement root = json.RootElement;
                var items = root.GetProperty("entities").EnumerateArray().ToList();
                Assert.Equal("AC1018", root.GetProperty("dwgVersion").GetString());
                Assert.Equal(20, root.GetProperty("stats").GetProperty("sourceEntities").GetInt32());
                // Kinds are listed from most to least frequent. The two kinds with two items each
                // keep the order in which they first appear, because OrderByDescending is a stable
                // sort.
                Assert.Equal("13 polyline, 2 infiniteLine, 2 text, 1 point",
                    string.Join(", ", items.GroupBy(i => i.GetProperty("kind").GetString()).OrderByDescending(g => g.Count()).Select(g => g.Count() + " " + g.Key)));
                // Taken in scene order, the first infinite line must be a ray and the second must
                // not.
                Assert.Equal(new[] { true, false }, items.Where(i => i.GetProperty("kind").GetString() == "infiniteLine").Select(i => i.GetProperty("ray").GetBoolean()));

                var texts = items.Where(i => i.GetProperty("kind").GetString() == "text").ToList();
                Assert.Equal(new[] { "Hello DWG", "First line\nSecond line" }, texts.Select(t => t.GetProperty("text").GetString()));
                Assert.All(texts, t => Assert.Equal("#0000FF", t.GetProperty("color").GetString()));
                Assert.All(items.Where(i => i.GetProperty("layer").GetString() == "Walls"), i => Assert.Equal("#FF0000", i.GetProperty("color").GetString()));
                Assert.Contains(items, i => i.GetProperty("color").GetString() == "#00FF00");

                // The solid's outline runs through its corners 1-2-4-3.
                Assert.Contains(items, i => i.TryGetProperty("points", out _) && Points(i).SequenceEqual(
                    new[] { new[] { 200.0, 100 }, new[] { 220.0, 100 }, new[] { 220.0, 120 }, new[] { 200.0, 120 } }, new Near()));
                // The block "Box" inserted at (200,0), scale 2, rotated 30 degrees.
                var corners = items.Where(i => i.TryGetProperty("points", out _)).Select(i => Points(i)[0]).ToList();
                // Each corner lies 20 units from the one before, first along 30 degrees and then
                // along 120. From (200,0), adding 20·(cos 30, sin 30) gives (217.32,10), and
                // adding 20·(cos 120, sin 120) = (-10,17.32) gives (207.32,27.32). That is a
                // 10-unit square scaled by 2, and only the first point of each item is compared.
                foreach (var corner in new[] { new[] { 200, 0.0 }, new[] { 217.32, 10 }, new[] { 207.32, 27.32 }, new[] { 190, 17.32 } })
                    Assert.Contains(corner, corners, new Near());

                JsonElement bounds = root.GetProperty("bounds");
                // The four expected numbers are matched to minX, minY, maxX and maxY, in that
                // order.
                Assert.Equal(new[] { 0.0, -40, 330, 220 }, new[] { "minX", "minY", "maxX", "maxY" }.Select(b => bounds.GetProperty(b).GetDouble()));
            }
        }

        [Theory]
        [InlineData("not-a-drawing.dwg", 1, "The file header is not a recognized DWG revision.")]
        [InlineData("cut-short.dwg", 1, "LibreDWG could not read the drawing")]
        [InlineData("", 2, "Usage: galsazo.exe --input <file.dwg> --output <scene.json>")]
        public void RefusesWhatItCannotConvert(string input, int code, string message)
        {
            string folder = Programs.NewFolder();
            File.WriteAllText(Path.Combine(folder, "not-a-drawing.dwg"), "This is plain text, not a drawing.");
            // Only the first 3000 bytes of the sample are kept, so the file starts like a drawing
            // but stops early.
            File.WriteAllBytes(Path.Combine(folder, "cut-short.dwg"), File.ReadAllBytes(Programs.Data("sample.dwg")).Take(3000).ToArray());
            // An empty input stands for a call with just "--input" and no value, which must print
            // usage and exit with 2.
            string[] args = input.Length == 0 ? new[] { "--input" } : new[] { "--input", input, "--output", "scene.json" };
            Outcome run = Programs.Run(folder, "dotnet", Worker, args);

            Assert.Equal(code, run.Code);
            Assert.Contains(message, run.Error);
            // The pattern also matches any file whose name merely starts with scene.json, so no
            // partial output may remain either.
            Assert.Empty(Directory.GetFiles(folder, "scene.json*"));
        }

        private sealed class Near : System.Collections.Generic.IEqualityComparer<double[]>
        {
            /// <summary>
            /// Zip stops at the shorter array, so arrays of different lengths are compared only
            /// over their common part.
            /// </summary>
            public bool Equals(double[] a, double[] b) { return a.Zip(b, (x, y) => System.Math.Abs(x - y) < 0.01).All(same => same); }
            /// <summary>
            /// Every point gets the same hash code, so any hash-based lookup falls back on Equals
            /// and points within tolerance are never split into different buckets.
            /// </summary>
            public int GetHashCode(double[] point) { return 0; }
        }
    }
}
