/*
 * Converts a metafile, optionally gzip-compressed, into a PNG whose longer edge is about 2400
 * pixels. It prints the final size and the metafile type to standard output as a one-line JSON
 * object. Main reads the paths, and Render checks the file size. Inflate unpacks gzip data, and
 * Render then draws the result onto a white bitmap. Failures print an escaped message to standard
 * error and return 1, while missing arguments return 2.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace DalneNo {
  internal static class MetafileWorker {
    private const int TargetLongestEdge = 2400;
    private const int MinimumEdge = 16;
    private const long MaximumInputBytes = 128L * 1024L * 1024L;

    private static int Main(string[] args) {
      string input = null;
      string output = null;
      // The loop stops one short of the end, so a flag given as the last argument with no value is
      // ignored; a repeated flag keeps its last value.
      for (int i = 0; i < args.Length - 1; i++) {
        if (args[i] == "--input") input = args[i + 1];
        else if (args[i] == "--output") output = args[i + 1];
      }
      if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(output)) {
        Console.Error.WriteLine("usage: --input <file> --output <png>");
        return 2;
      }
      try { Render(input, output); return 0; }
      catch (Exception error) { Console.Error.WriteLine(Escape(error.Message)); return 1; }
    }

    private static void Render(string input, string output) {
      FileInfo info = new FileInfo(input);
      if (!info.Exists) throw new IOException("The source file is missing.");
      if (info.Length > MaximumInputBytes) throw new IOException("The metafile exceeds the 128 MB safe limit.");
      byte[] bytes = File.ReadAllBytes(input);
      bytes = Inflate(bytes);
      using (MemoryStream stream = new MemoryStream(bytes, false))
      using (Metafile metafile = new Metafile(stream)) {
        MetafileHeader header = metafile.GetMetafileHeader();
        // A declared DPI of 1 or less falls back to 96.
        float dpiX = header.DpiX > 1 ? header.DpiX : 96f;
        float dpiY = header.DpiY > 1 ? header.DpiY : 96f;
        Rectangle source = header.Bounds;
        double widthInches = source.Width / dpiX;
        double heightInches = source.Height / dpiY;
        // When the header bounds give no area, the image size in pixels is read as 96 DPI.
        if (widthInches <= 0 || heightInches <= 0) { widthInches = metafile.Width / 96.0; heightInches = metafile.Height / 96.0; }
        if (widthInches <= 0 || heightInches <= 0) throw new IOException("The metafile declares no drawable area.");

        // For a drawing 4 by 3 inches, scale is 2400 / 384 = 6.25, which gives 2400 by 1800
        // pixels.
        double scale = TargetLongestEdge / (96.0 * Math.Max(widthInches, heightInches));
        int width = (int)Math.Round(widthInches * 96.0 * scale);
        int height = (int)Math.Round(heightInches * 96.0 * scale);
        // A very thin drawing is widened to 16 pixels on its short edge, which stretches its
        // aspect ratio.
        if (width < MinimumEdge) width = MinimumEdge;
        if (height < MinimumEdge) height = MinimumEdge;
        using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb)) {
          using (Graphics graphics = Graphics.FromImage(bitmap)) {
            graphics.Clear(Color.White);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            graphics.DrawImage(metafile, 0, 0, width, height);
          }
          bitmap.Save(output, ImageFormat.Png);
        }
        // Doubled braces are literal braces in string.Format, so only 0, 1 and 2 are placeholders.
        Console.Out.WriteLine(string.Format(CultureInfo.InvariantCulture,
          "{{\"width\":{0},\"height\":{1},\"type\":\"{2}\"}}", width, height, Escape(header.Type.ToString())));
      }
    }

    private static byte[] Inflate(byte[] bytes) {
      // Decompress only when the data begins with the GZip signature.
      if (bytes.Length < 2 || bytes[0] != 0x1f || bytes[1] != 0x8b) return bytes;
      using (MemoryStream source = new MemoryStream(bytes, false))
      using (GZipStream inflater = new GZipStream(source, CompressionMode.Decompress))
      using (MemoryStream destination = new MemoryStream()) {
        byte[] buffer = new byte[81920];
        int read;
        while ((read = inflater.Read(buffer, 0, buffer.Length)) > 0) {
          // The same 128 MB limit holds after decompression, checked before each write, so a small
          // gzip file cannot expand without bound.
          if (destination.Length + read > MaximumInputBytes) throw new IOException("The metafile exceeds the 128 MB safe limit.");
          destination.Write(buffer, 0, read);
        }
        return destination.ToArray();
      }
    }

    /// <summary>
    /// Quotes and backslashes get a backslash, and control characters become spaces, so the result
    /// can sit inside a JSON string.
    /// </summary>
    private static string Escape(string value) {
      if (string.IsNullOrEmpty(value)) return string.Empty;
      StringBuilder escaped = new StringBuilder(value.Length);
      foreach (char item in value) {
        if (item == '"' || item == '\\') escaped.Append('\\').Append(item);
        else if (item == '\n' || item == '\r') escaped.Append(' ');
        else if (item < 32) escaped.Append(' ');
        else escaped.Append(item);
      }
      return escaped.ToString();
    }
  }
}
