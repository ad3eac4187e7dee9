/*
 * Converts one DWG drawing into a JSON scene file from the command line. Main reads the --input
 * and --output pairs, resolves both to full paths, and checks the file's size and leading bytes.
 * It then reads the drawing with ACadSharp, collecting reader notifications into a shared warning
 * list. SceneWriter and SceneConverter get that same list and stream the scene into a ".partial"
 * file, which replaces the output only after Finish completes. Exit codes are 0 on success, 2 for
 * bad arguments and 1 for any exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ACadSharp;
using ACadSharp.IO;

namespace DalneNo.DwgWorker
{
    internal static class Program
    {
        /// <summary>
        /// 1 GiB, that is 1,073,741,824 bytes; together with the zero-length check below, empty
        /// files are rejected as well.
        /// </summary>
        private const long MaxInputBytes = 1024L * 1024L * 1024L;

        private static int Main(string[] args)
        {
            try
            {
                string input, output;
                if (!TryReadArguments(args, out input, out output))
                {
                    Console.Error.WriteLine("Usage: galsazo.exe --input <file.dwg> --output <scene.json>");
                    return 2;
                }
                input = Path.GetFullPath(input);
                output = Path.GetFullPath(output);
                // Comparing the resolved full paths, ignoring case, catches the same file named
                // two ways, such as relative and absolute.
                if (String.Equals(input, output, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Input and output paths must differ.");
                }
                if (!File.Exists(input))
                {
                    throw new FileNotFoundException("The DWG source file does not exist.", input);
                }
                var info = new FileInfo(input);
                if (info.Length <= 0L || info.Length > MaxInputBytes)
                {
                    throw new InvalidDataException("The DWG source size is outside the 1 GiB viewer limit.");
                }
                VerifyDwgHeader(input);
                var warnings = new List<String>();
                var configuration = new DwgReaderConfiguration
                {
                    CrcCheck = true,
                    Failsafe = true,
                    KeepUnknownEntities = true,
                    KeepUnknownNonGraphicalObjects = false,
                    IgnoreProxyGraphics = false,
                    ReadSummaryInfo = true
                };
                // Only Error and None notifications are recorded as warnings; other notification
                // types and blank messages are dropped.
                NotificationEventHandler warningHandler = delegate(object sender, NotificationEventArgs eventArgs)
                {
                    if (eventArgs == null || String.IsNullOrWhiteSpace(eventArgs.Message))
                    {
                        return;
                    }
                    if (eventArgs.NotificationType == NotificationType.Error ||
                        eventArgs.NotificationType == NotificationType.None)
                    {
                        AddWarning(warnings, eventArgs.NotificationType + ": " + eventArgs.Message);
                    }
                };
                CadDocument document = DwgReader.Read(input, configuration, warningHandler);
                // Writing to a sibling file first means a failed conversion never leaves a
                // half-written scene at the output path.
                string temporaryPath = output + ".partial";
                Directory.CreateDirectory(Path.GetDirectoryName(output));
                try
                {
                    using (var stream = new FileStream(
                        temporaryPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        65536,
                        FileOptions.SequentialScan))
                    using (var writer = new SceneWriter(stream, warnings))
                    {
                        // Begin runs before the null check, so it receives a null header when the
                        // reader returns no document; the exception that follows propagates and
                        // the finally block removes the partial file.
                        writer.Begin(document == null ? null : document.Header);
                        if (document == null)
                        {
                            throw new InvalidDataException("ACadSharp returned no CAD document.");
                        }
                        var converter = new SceneConverter(writer, warnings);
                        converter.Convert(document);
                        writer.Finish(converter);
                    }
                    // The existing output is deleted first because File.Move fails when the
                    // destination already exists.
                    if (File.Exists(output))
                    {
                        File.Delete(output);
                    }
                    File.Move(temporaryPath, output);
                }
                finally
                {
                    // After a successful move the partial file no longer exists, so this deletes
                    // it only when an exception stopped the conversion before the move.
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
                Console.WriteLine("DWG scene created: " + output);
                return 0;
            }
            catch (Exception exception)
            {
                // Only the exception type name and message are printed, without the stack trace.
                Console.Error.WriteLine(exception.GetType().Name + ": " + exception.Message);
                return 1;
            }
        }

        private static bool TryReadArguments(string[] args, out string input, out string output)
        {
            input = null;
            output = null;
            // Arguments are read as flag-value pairs: a trailing lone flag is ignored, a repeated
            // flag keeps its last value, and any other flag fails. For
            // ["--input","a.dwg","--output"] the loop runs once, output stays null, and the result
            // is false.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (String.Equals(args[i], "--input", StringComparison.OrdinalIgnoreCase))
                {
                    input = args[i + 1];
                }
                else if (String.Equals(args[i], "--output", StringComparison.OrdinalIgnoreCase))
                {
                    output = args[i + 1];
                }
                else
                {
                    return false;
                }
            }
            return !String.IsNullOrWhiteSpace(input) && !String.IsNullOrWhiteSpace(output);
        }

        private static void VerifyDwgHeader(String path)
        {
            // Six bytes must be readable, but only the first four are compared against the
            // expected prefix.
            byte[] header = new byte[6];
            using (FileStream stream = File.OpenRead(path))
            {
                if (stream.Read(header, 0, header.Length) != header.Length)
                {
                    throw new InvalidDataException("The file is too short to be a DWG drawing.");
                }
            }
            string text = Encoding.ASCII.GetString(header);
            if (!text.StartsWith("AC10", StringComparison.Ordinal))
            {
                throw new InvalidDataException("The file header is not a recognized DWG revision.");
            }
        }

        internal static void AddWarning(List<String> warnings, String message)
        {
            // The list stops growing at 80 entries, and later messages are dropped silently.
            if (String.IsNullOrWhiteSpace(message) || warnings.Count >= 80)
            {
                return;
            }
            // Line breaks and tabs become spaces so each warning stays on one line; duplicates are
            // checked on this cleaned text, so messages differing only in such whitespace are kept
            // once.
            var clean = message.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
            if (clean.Length > 300)
            {
                // A 350-character message becomes its first 300 characters plus an ellipsis, 301
                // characters in all.
                clean = clean.Substring(0, 300) + "…";
            }
            if (!warnings.Contains(clean))
            {
                warnings.Add(clean);
            }
        }
    }
}
