/*
 * Runs the net48 MetafileWorker under Mono on sample EMF and gzipped EMZ files and checks the JSON
 * line it prints with the image size and type. The first test also reads the PNG it wrote: the
 * width and height come from the header, and HasDrawnPixel checks whether the decoded rows hold
 * anything but white. The theory expects exit code 2 for bad arguments and 1 for a missing or
 * unreadable input, each with a message on the error stream and no out.png.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace DalneNo.Tests
{
    public class MetafileWorkerTests
    {
        private static readonly string Worker = Programs.Built("001_Cli/src/Cli", "net48", "MetafileWorker.exe");

        [Fact]
        public void RendersAnEmfToAPngOfThePrintedSize()
        {
            string png = Path.Combine(Programs.NewFolder(), "box.png");
            Outcome run = Programs.Mono(Programs.Root, Worker, "--input", Programs.Data("box.emf"), "--output", png);

            Assert.Equal(0, run.Code);
            Assert.Equal("{\"width\":2400,\"height\":1203,\"type\":\"Emf\"}", run.Output.Trim());
            byte[] image = File.ReadAllBytes(png);
            // A PNG starts with an 8-byte signature, then the IHDR chunk's 4-byte length and
            // 4-byte type. That puts the width at byte 16 and the height at byte 20.
            Assert.Equal(2400, BigEndian(image, 16));
            Assert.Equal(1203, BigEndian(image, 20));
            Assert.True(HasDrawnPixel(image), "the PNG is all white");
        }

        [Fact]
        public void InflatesGzippedInput()
        {
            string png = Path.Combine(Programs.NewFolder(), "box.png");
            Outcome run = Programs.Mono(Programs.Root, Worker, "--input", Programs.Data("box.emz"), "--output", png);

            Assert.Equal(0, run.Code);
            Assert.Equal("{\"width\":2400,\"height\":2398,\"type\":\"Emf\"}", run.Output.Trim());
        }

        [Theory]
        [InlineData("--input only.emf", 2, "usage: --input <file> --output <png>")]
        [InlineData("--input missing.emf --output out.png", 1, "The source file is missing.")]
        [InlineData("--input not-a-metafile.emf --output out.png", 1, "GDI+")]
        public void RefusesBadArgumentsAndInputs(string arguments, int code, string message)
        {
            string folder = Programs.NewFolder();
            File.WriteAllText(Path.Combine(folder, "not-a-metafile.emf"), "This is plain text, not a metafile.");
            // The argument string is split on spaces, so "--input only.emf" passes no output and
            // must give the usage message with code 2.
            Outcome run = Programs.Mono(folder, Worker, arguments.Split(' '));

            Assert.Equal(code, run.Code);
            Assert.Contains(message, run.Error);
            Assert.False(File.Exists(Path.Combine(folder, "out.png")));
        }

        private static int BigEndian(byte[] bytes, int offset)
        {
            // Reads four bytes, most significant first, as PNG stores its numbers.
            return (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];
        }

        /// <summary>Decodes the 8-bit RGB(A) PNG's rows and tells whether any pixel is not white.</summary>
        private static bool HasDrawnPixel(byte[] png)
        {
            // Byte 25 is the IHDR color type: 6 means RGBA with 4 channels, and any other value is
            // read as 3-channel RGB.
            int width = BigEndian(png, 16), height = BigEndian(png, 20), channels = png[25] == 6 ? 4 : 3;
            var compressed = new MemoryStream();
            // Each chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC, so the next
            // chunk starts 12 + length bytes on. The 13-byte IHDR, for example, moves the offset
            // from 8 to 33.
            for (int offset = 8; offset < png.Length; offset += 12 + BigEndian(png, offset))
            {
                // The data of every IDAT chunk is joined in order, because together they form one
                // zlib stream.
                if (Encoding.ASCII.GetString(png, offset + 4, 4) == "IDAT") compressed.Write(png, offset + 8, BigEndian(png, offset));
            }
            compressed.Position = 0;
            var raw = new MemoryStream();
            using (var inflater = new ZLibStream(compressed, CompressionMode.Decompress)) inflater.CopyTo(raw);
            byte[] data = raw.ToArray();
            // Each decoded row is one filter byte followed by width × channels bytes. For a
            // 2400-pixel RGB image that is 7200 bytes plus 1.
            int stride = width * channels;
            byte[] previous = new byte[stride], row = new byte[stride];
            for (int y = 0; y < height; y++)
            {
                int filter = data[y * (stride + 1)];
                for (int x = 0; x < stride; x++)
                {
                    // left and corner are the same channel one pixel back, in the current and
                    // previous rebuilt rows, and both count as 0 at the left edge. previous is all
                    // zeros for the first row.
                    int left = x >= channels ? row[x - channels] : 0, up = previous[x], corner = x >= channels ? previous[x - channels] : 0;
                    int estimate = left + up - corner;
                    // When the distances tie, the Paeth choice prefers left, then up, then corner.
                    int paeth = Math.Abs(estimate - left) <= Math.Abs(estimate - up) && Math.Abs(estimate - left) <= Math.Abs(estimate - corner) ? left
                        : Math.Abs(estimate - up) <= Math.Abs(estimate - corner) ? up : corner;
                    // Filter types 1 to 4 add the left, up, floored average or Paeth prediction,
                    // and type 0 adds nothing. The byte cast wraps the sum modulo 256.
                    int predictor = filter == 1 ? left : filter == 2 ? up : filter == 3 ? (left + up) / 2 : filter == 4 ? paeth : 0;
                    row[x] = (byte)(data[y * (stride + 1) + 1 + x] + predictor);
                }
                for (int x = 0; x < stride; x += channels)
                {
                    // Only the red, green and blue bytes are checked, so alpha is ignored, and the
                    // first non-white pixel ends the search.
                    if (row[x] != 255 || row[x + 1] != 255 || row[x + 2] != 255) return true;
                }
                // Swapping the buffers makes the row just rebuilt serve as the previous row for
                // the next one.
                byte[] swap = previous;
                previous = row;
                row = swap;
            }
            return false;
        }
    }
}
