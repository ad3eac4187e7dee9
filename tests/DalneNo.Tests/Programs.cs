/*
 * Walks up from the test binaries' folder to the one holding DalneNo.sln and builds paths from
 * there to test data and to other projects' built executables, read from the same configuration as
 * the tests. It creates uniquely named temp folders and can fill one with the launcher at its root
 * and the viewer under app/. Programs are started, usually under mono, with both output streams
 * captured into an Outcome holding exit code, stdout and stderr.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DalneNo.Tests
{
    /// <summary>Starts the solution's built programs the way their users do, and lays out scratch folders.</summary>
    internal static class Programs
    {
        internal static readonly string Root = FindRoot(AppContext.BaseDirectory);
        /// <summary>
        /// Name of the folder above the test output folder, so a base directory of
        /// .../bin/Release/net8.0/ yields Release, which Built reuses so every project is read from
        /// that same configuration.
        /// </summary>
        private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;

        internal static string Data(string name)
        {
            return Path.Combine(Root, "tests", "DalneNo.Tests", "data", name);
        }

        internal static string Built(string project, string framework, string file)
        {
            return Path.Combine(Root, project, "bin", Configuration, framework, file);
        }

        internal static string Launcher { get { return Built("003_part/src", "net48", "DalneNo.exe"); } }
        internal static string Viewer { get { return Built("stubs/dalneno", "net48", "dalneno.exe"); } }

        internal static string NewFolder()
        {
            // The GUID in "N" form is 32 hex digits with no dashes, so parallel tests never share
            // a folder; nothing here deletes it afterwards.
            string folder = Path.Combine(Path.GetTempPath(), "dalneno-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A portable folder: the launcher at its root, the viewer stand-in in app/.</summary>
        internal static string PortableFolder()
        {
            string root = NewFolder();
            Directory.CreateDirectory(Path.Combine(root, "app"));
            File.Copy(Launcher, Path.Combine(root, "DalneNo.exe"));
            File.Copy(Viewer, Path.Combine(root, "app", "dalneno.exe"));
            return root;
        }

        internal static Outcome Mono(string workingDirectory, string program, params string[] args)
        {
            return Run(workingDirectory, "mono", program, args);
        }

        internal static Outcome Run(string workingDirectory, string command, string program, params string[] args)
        {
            var start = new ProcessStartInfo(command) { WorkingDirectory = workingDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
            // Each argument is added separately rather than joined into one string, so paths
            // containing spaces reach the program intact.
            start.ArgumentList.Add(program);
            foreach (string argument in args) start.ArgumentList.Add(argument);
            using (Process process = Process.Start(start))
            {
                // Both streams start reading before the wait, because a child that fills an unread
                // pipe would block and never exit.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEndAsync();
                // Waits at most 120000 ms, two minutes, and fails the test instead of hanging.
                Assert.True(process.WaitForExit(120000), command + " " + program + " did not end");
                return new Outcome { Code = process.ExitCode, Output = output.Result, Error = error.Result };
            }
        }

        /// <summary>
        /// The trailing slash is trimmed first because GetDirectoryName of "/a/b/" gives "/a/b",
        /// which would not climb a level; with no solution file anywhere above, the loop ends in an
        /// exception rather than a result.
        /// </summary>
        private static string FindRoot(string folder)
        {
            while (!File.Exists(Path.Combine(folder, "DalneNo.sln"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            return folder;
        }
    }

    /// <summary>
    /// Captured result of one Run: the exit code and the complete stdout and stderr text.
    /// </summary>
    internal sealed class Outcome
    {
        internal int Code;
        internal string Output;
        internal string Error;
    }
}
