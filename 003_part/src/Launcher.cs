/*
 * Launches the viewer executable in the app subfolder beside this program, after optionally
 * waiting for an earlier process to exit and applying any staged update. An update is staged in
 * update-pending and is installed only when both its READY marker and its viewer exist: the
 * current app folder moves to app.prev, the new one takes its place, and a trial file records a
 * start count and the version. Each later launch raises that count, and once it passes TrialStarts
 * while app.prev still exists, app.prev is restored and the version is written to
 * update-failed.txt. Any startup failure shows a localized error and returns 1.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

static class Launcher {
  const int TrialStarts = 3;
  [STAThread]
  static int Main(string[] args) {
    bool chinese = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh";
    string root = AppDomain.CurrentDomain.BaseDirectory;
    string appDir = Path.Combine(root, "app");
    string viewer = Path.Combine(appDir, "dalneno.exe");
    try {
      args = WaitForPreviousCopy(args);
      Updates.Apply(root);
      if (!File.Exists(viewer)) throw new FileNotFoundException();
      var psi = new ProcessStartInfo(viewer) {
        UseShellExecute = false,
        WorkingDirectory = appDir,
        Arguments = string.Join(" ", args.Select(a => Quote(File.Exists(a) ? Path.GetFullPath(a) : a)))
      };
      using (var process = Process.Start(psi)) {
        // Only the self-test flag makes the launcher wait and pass on the viewer's exit code.
        // Otherwise it returns 0 as soon as the viewer has started.
        if (args.Contains("--core-selftest")) { process.WaitForExit(); return process.ExitCode; }
      }
      return 0;
    } catch (Exception) {
      MessageBox.Show(chinese ? "无法启动 DalneNo。请完整解压，再从解压后的文件夹打开。" : "DalneNo could not start. Extract all files, then open it from the extracted folder.",
        "DalneNo", MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 1;
    }
  }

  static string[] WaitForPreviousCopy(string[] args) {
    // The form is --after-exit followed by a process id. The wait lasts at most 40 seconds, a
    // process that no longer exists is ignored, and both tokens are removed before the viewer sees
    // the arguments.
    if (args.Length >= 2 && args[0] == "--after-exit") {
      int id;
      if (int.TryParse(args[1], out id)) {
        try { using (var old = Process.GetProcessById(id)) old.WaitForExit(40000); }
        catch (Exception) {}
      }
      return args.Skip(2).ToArray();
    }
    return args;
  }
  /// <summary>
  /// Quotes an argument so that backslashes survive standard Windows command-line parsing. For
  /// example, a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\", because trailing backslashes
  /// are doubled before the closing quote.
  /// </summary>
  static string Quote(string argument) {
    var result = new StringBuilder("\"");
    int slashes = 0;
    foreach (char c in argument) {
      if (c == '\\') slashes++;
      else {
        if (c == '"') result.Append('\\', slashes + 1);
        result.Append('\\', slashes).Append(c);
        slashes = 0;
      }
    }
    return result.Append('\\', 2 * slashes).Append('"').ToString();
  }
  static class Updates {
    public static void Apply(string root) {
      try {
        string trial = Path.Combine(root, "update-trial.txt");
        // The trial is checked before any swap, so the count of 0 written by a swap on this same
        // launch is not raised until the next launch.
        if (File.Exists(trial)) CheckTrial(root, trial);
        else CleanUp(root);
        string pending = Path.Combine(root, "update-pending");
        if (File.Exists(Path.Combine(pending, "READY")) && File.Exists(Path.Combine(pending, "app", "dalneno.exe"))) Swap(root, pending, trial);
      } catch (Exception) {}
    }
    static void Swap(string root, string pending, string trial) {
      string app = Path.Combine(root, "app");
      string previous = Path.Combine(root, "app.prev");
      string version = File.ReadAllText(Path.Combine(pending, "READY")).Trim();
      if (Directory.Exists(previous)) Directory.Delete(previous, true);
      // If the running app folder cannot be moved aside, pending is left untouched and the update
      // is retried on a later launch.
      try { Directory.Move(app, previous); }
      catch (IOException) { return; }
      catch (UnauthorizedAccessException) { return; }
      try { Directory.Move(Path.Combine(pending, "app"), app); }
      catch (Exception) { Directory.Move(previous, app); throw; }
      File.WriteAllText(trial, "0\n" + version + "\n");
      SwapFolder(root, pending, "tools");
      SwapFile(root, pending, "DalneNo.exe");
      try { Directory.Delete(pending, true); } catch (Exception) {}
    }
    static void SwapFolder(string root, string pending, string name) {
      string fresh = Path.Combine(pending, name);
      if (!Directory.Exists(fresh)) return;
      string old = Path.Combine(root, name);
      string previous = old + ".prev";
      try {
        if (Directory.Exists(previous)) Directory.Delete(previous, true);
        if (Directory.Exists(old)) Directory.Move(old, previous);
        Directory.Move(fresh, old);
      } catch (Exception) {}
    }
    static void SwapFile(string root, string pending, string name) {
      string fresh = Path.Combine(pending, name);
      if (!File.Exists(fresh)) return;
      string old = Path.Combine(root, name);
      string previous = old + ".old";
      try {
        if (File.Exists(previous)) File.Delete(previous);
        File.Move(old, previous);
        File.Move(fresh, old);
      } catch (Exception) {
        // Puts the original file back only if the new one never reached its place.
        try { if (!File.Exists(old) && File.Exists(previous)) File.Move(previous, old); }
        catch (Exception) {}
      }
    }
    static void CheckTrial(string root, string trial) {
      var lines = File.ReadAllLines(trial);
      // A missing or unparsable count parses to 0 and becomes 1.
      int starts; int.TryParse(lines.Length > 0 ? lines[0].Trim() : "0", out starts); starts++;
      string version = lines.Length > 1 ? lines[1].Trim() : "";
      if (starts <= TrialStarts) { File.WriteAllText(trial, starts + "\n" + version + "\n"); return; }
      string app = Path.Combine(root, "app"), previous = Path.Combine(root, "app.prev");
      if (Directory.Exists(previous)) {
        string failed = Path.Combine(root, "app.failed");
        if (Directory.Exists(failed)) Directory.Delete(failed, true);
        Directory.Move(app, failed); Directory.Move(previous, app);
        try { Directory.Delete(failed, true); } catch (Exception) {}
        File.WriteAllText(Path.Combine(root, "update-failed.txt"), version + "\n");
      }
      File.Delete(trial);
    }
    static void CleanUp(string root) {
      foreach (string name in new[] { "app.prev", "tools.prev" })
        try { string old = Path.Combine(root, name); if (Directory.Exists(old)) Directory.Delete(old, true); } catch (Exception) {}
      try { string old = Path.Combine(root, "DalneNo.exe.old"); if (File.Exists(old)) File.Delete(old); } catch (Exception) {}
    }
  }
}
