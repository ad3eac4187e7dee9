/*
 * Unpacks a zip archive embedded as a resource into a new DalneNo folder, run either as "--extract
 * <parent>" from a command line or through a folder picker with a progress window. Main handles
 * the two modes and the dialogs, while Extract does the work. Extract checks the payload against
 * an embedded SHA-256 text and validates every entry name and target path before writing anything.
 * It then extracts into a dot-prefixed staging folder beside the destination and moves that folder
 * into place. Progress goes from the worker task to the UI through IProgress, and the result or
 * exception comes back in captured locals that are read after Application.Run returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class SelfExtractor
{
    private const string Title = "DalneNo";
    /// <summary>
    /// Computed once, when the type is first used, so T returns the Chinese text only when the UI
    /// culture's language is "zh".
    /// </summary>
    private static readonly bool Zh = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh";

    private static string T(string chinese, string english)
    {
        return Zh ? chinese : english;
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // Command-line mode returns 0 on success, or 1 after writing the exception message to
        // stderr.
        if (args.Length == 2 && args[0] == "--extract")
        {
            try { Extract(args[1], null); return 0; }
            catch (Exception exception) { Console.Error.WriteLine(exception.Message); return 1; }
        }
        // Any other argument shape returns 2 without showing UI, for example a single argument or
        // "--extract" followed by two paths.
        if (args.Length != 0) return 2;

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using (var chooser = new FolderBrowserDialog())
        {
            chooser.Description = T("请选择放置 DalneNo 便携版的文件夹。", "Choose where to extract DalneNo Portable.");
            chooser.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (chooser.ShowDialog() != DialogResult.OK) return 0;

            string parent = chooser.SelectedPath;
            string destination = null;
            Exception failure = null;
            using (var window = new Form())
            using (var progress = new ProgressBar())
            {
                window.Text = Title;
                window.StartPosition = FormStartPosition.CenterScreen;
                window.FormBorderStyle = FormBorderStyle.FixedDialog;
                window.MaximizeBox = false;
                window.MinimizeBox = false;
                window.ClientSize = new System.Drawing.Size(370, 80);
                var label = new Label { Text = T("正在校验并解压…", "Verifying and extracting…"), AutoSize = true, Left = 18, Top = 12 };
                progress.SetBounds(18, 40, 334, 20);
                window.Controls.Add(label);
                window.Controls.Add(progress);

                bool finished = false;
                // This cancels every close, including the title-bar button, until the Shown
                // handler's finally sets finished. As a result, Application.Run returns only after
                // destination or failure has been set.
                window.FormClosing += delegate(object sender, FormClosingEventArgs eventArgs) { eventArgs.Cancel = !finished; };
                window.Shown += async delegate
                {
                    try
                    {
                        // The Progress is created on the UI thread, so its callback runs there.
                        // The IsDisposed check skips any report that arrives after the window is
                        // gone.
                        var report = new Progress<int>(delegate(int percentage)
                        {
                            if (!window.IsDisposed) progress.Value = percentage;
                        });
                        // Extract runs on the thread pool, and the await resumes on the UI thread
                        // before the finally closes the window.
                        destination = await Task.Run(() => Extract(parent, report));
                    }
                    catch (Exception exception) { failure = exception; }
                    finally { finished = true; window.Close(); }
                };
                Application.Run(window);
            }
            if (failure != null)
            {
                MessageBox.Show(T("解压失败，请选择可写且没有同名 DalneNo 文件夹的位置。", "Extraction failed. Choose a writable location with no existing DalneNo folder.") + Environment.NewLine + failure.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            if (MessageBox.Show(T("解压完成。现在打开 DalneNo 吗？", "Extraction complete. Open DalneNo now?"), Title, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                // If starting the launcher throws, a hint to open it manually is shown instead.
                try { Process.Start(Path.Combine(destination, "DalneNo.exe")); }
                catch (Exception) { MessageBox.Show(T("请从解压目录双击 DalneNo.exe。", "Open DalneNo.exe in the extracted folder."), Title, MessageBoxButtons.OK, MessageBoxIcon.Information); }
            }
        }
        return 0;
    }

    private static string Extract(string parent, IProgress<int> progress)
    {
        // Normalizing the parent path lets the staging-parent comparison below compare paths of
        // the same form.
        parent = Path.GetFullPath(parent);
        string destination = Path.Combine(parent, Title);
        // Both a file and a folder named DalneNo block extraction, because Directory.Move needs a
        // free destination.
        if (File.Exists(destination) || Directory.Exists(destination))
            throw new IOException(T("此位置已有 DalneNo，请选择其他文件夹。", "DalneNo already exists here. Choose another folder."));

        var assembly = Assembly.GetExecutingAssembly();
        using (var payload = assembly.GetManifestResourceStream("DalneNo.Payload"))
        using (var expectedReader = new StreamReader(assembly.GetManifestResourceStream("DalneNo.SHA256")))
        using (var sha = SHA256.Create())
        {
            // The hash is uppercase hex with the dashes removed. It is compared case-insensitively
            // with the trimmed resource text, so a trailing newline or lowercase hex still
            // matches.
            string actual = BitConverter.ToString(sha.ComputeHash(payload)).Replace("-", "");
            if (!string.Equals(actual, expectedReader.ReadToEnd().Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(T("文件校验失败。", "The embedded archive failed verification."));
            // Hashing read the stream to its end, so it must be rewound before the zip reader uses
            // it.
            payload.Position = 0;
            using (var archive = new ZipArchive(payload, ZipArchiveMode.Read, true))
            {
                // Staging is a sibling of the destination, so the final move stays inside the same
                // parent folder.
                string staging = Path.GetFullPath(Path.Combine(parent, ".DalneNo-" + Guid.NewGuid().ToString("N")));
                string stagingParent = Path.GetDirectoryName(staging).TrimEnd('\\');
                if (!string.Equals(stagingParent, parent.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid extraction staging path.");
                string boundary = staging + Path.DirectorySeparatorChar;
                var target = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in archive.Entries)
                {
                    string name = entry.FullName;
                    // For example, "app/dalneno.exe" passes, while "../x", "a//b", "a\b", "C:x"
                    // and "name." are rejected. A directory entry such as "dir/" splits into an
                    // empty last part, so it is rejected too.
                    if (name.Length == 0 || name.StartsWith("/") || name.Contains("\\") || name.Contains(":") || Array.Exists(name.Split('/'), delegate(string part)
                    { return part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0; }))
                        throw new InvalidDataException("Invalid archive entry.");
                    string extractionPath = Path.GetFullPath(Path.Combine(staging, name.Replace('/', Path.DirectorySeparatorChar)));
                    // The trailing separator in boundary stops a sibling such as ".DalneNo-abcX"
                    // from matching by prefix. The case-insensitive set rejects entries that
                    // differ only in case.
                    if (!extractionPath.StartsWith(boundary, StringComparison.OrdinalIgnoreCase) || !target.Add(extractionPath)) throw new InvalidDataException("Invalid or duplicate archive entry.");
                }
                // Because the set ignores case, the launcher and app\dalneno.exe may be stored
                // with any casing.
                if (!target.Contains(Path.Combine(staging, "DalneNo.exe")) || !target.Contains(Path.Combine(staging, "app", "dalneno.exe"))) throw new InvalidDataException("The DalneNo launcher or application is missing.");
                Directory.CreateDirectory(staging);
                try
                {
                    int index = 0;
                    // This second pass writes the files that were already validated. CreateNew
                    // throws rather than overwriting an existing file.
                    foreach (var entry in archive.Entries)
                    {
                        string filePath = Path.Combine(staging, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                        using (var input = entry.Open())
                        using (var output = new FileStream(filePath, FileMode.CreateNew)) input.CopyTo(output);
                        index++;
                        // target.Count equals the number of entries, because duplicates have
                        // already thrown. With 20 entries, the reports are 40 (8·100/20), 80 and
                        // 100.
                        if (progress != null && (index % 8 == 0 || index == target.Count)) progress.Report(100 * index / target.Count);
                    }
                    // After a successful move, staging no longer exists, so the finally deletes it
                    // only when extraction failed partway.
                    Directory.Move(staging, destination);
                }
                finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
            }
        }
        return destination;
    }
}
