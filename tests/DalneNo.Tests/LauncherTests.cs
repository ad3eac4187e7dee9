using System.Diagnostics;
using System.IO;
using Xunit;

namespace DalneNo.Tests
{
    public class LauncherTests
    {
        /// <summary>
        /// Builds the viewer's expected output: a "cwd:" line for root/app, then one "arg:" line
        /// per argument, each ending in "\n".
        /// </summary>
        private static string Expected(string root, params string[] args)
        {
            string lines = "cwd: " + Path.Combine(root, "app") + "\n";
            foreach (string argument in args) lines += "arg: " + argument + "\n";
            return lines;
        }

        [Fact]
        public void StartsTheViewerFromAppWithEachArgumentQuoted()
        {
            string root = Programs.PortableFolder();
            File.WriteAllText(Path.Combine(root, "drawing.dwg"), "");
            // The second argument holds a space, a double quote and a trailing backslash, which
            // must all reach the viewer unchanged. drawing.dwg exists in the folder and so arrives
            // as a full path under root, while no-such-file is passed through as given.
            Outcome run = Programs.Mono(root, Path.Combine(root, "DalneNo.exe"), "--core-selftest", "a b\"c\\", "drawing.dwg", "no-such-file");

            Assert.Equal(0, run.Code);
            Assert.Equal(Expected(root, "--core-selftest", "a b\"c\\", Path.Combine(root, "drawing.dwg"), "no-such-file"), run.Output);
        }

        [Fact]
        public void AfterExitTakesThePreviousCopysIdOffTheArguments()
        {
            string root = Programs.PortableFolder();
            int previous;
            // Starting "true" and waiting for it yields the id of a process that has already
            // exited. The expected output shows "--after-exit" and that id dropped from the
            // arguments.
            using (Process ended = Process.Start("true"))
            {
                ended.WaitForExit();
                previous = ended.Id;
            }
            Outcome run = Programs.Mono(root, Path.Combine(root, "DalneNo.exe"), "--after-exit", previous.ToString(), "--core-selftest", "x");

            Assert.Equal(0, run.Code);
            Assert.Equal(Expected(root, "--core-selftest", "x"), run.Output);
        }

        /// <summary>A portable folder with a pending update whose app, tools and launcher are marked "new".</summary>
        private static string FolderWithPendingUpdate()
        {
            string root = Programs.PortableFolder();
            string pending = Path.Combine(root, "update-pending");
            Directory.CreateDirectory(Path.Combine(pending, "app"));
            Directory.CreateDirectory(Path.Combine(pending, "tools"));
            Directory.CreateDirectory(Path.Combine(root, "tools"));
            File.Copy(Programs.Viewer, Path.Combine(pending, "app", "dalneno.exe"));
            File.WriteAllText(Path.Combine(pending, "app", "new.txt"), "");
            File.WriteAllText(Path.Combine(pending, "tools", "new.txt"), "");
            File.Copy(Programs.Launcher, Path.Combine(pending, "DalneNo.exe"));
            // The READY file carries the version 2.0, which later shows up in update-trial.txt and
            // update-failed.txt.
            File.WriteAllText(Path.Combine(pending, "READY"), "2.0\n");
            return root;
        }

        private static Outcome Start(string root)
        {
            return Programs.Mono(root, Path.Combine(root, "DalneNo.exe"), "--core-selftest");
        }

        [Fact]
        public void AppliesAPendingUpdateAndStartsTheNewViewer()
        {
            string root = FolderWithPendingUpdate();
            Outcome run = Start(root);

            Assert.Equal(0, run.Code);
            Assert.Equal(Expected(root, "--core-selftest"), run.Output);
            Assert.True(File.Exists(Path.Combine(root, "app", "new.txt")));
            Assert.True(File.Exists(Path.Combine(root, "app.prev", "dalneno.exe")));
            Assert.True(File.Exists(Path.Combine(root, "tools", "new.txt")));
            Assert.True(Directory.Exists(Path.Combine(root, "tools.prev")));
            Assert.True(File.Exists(Path.Combine(root, "DalneNo.exe.old")));
            // After applying, the trial file holds the count of unconfirmed starts, 0, with the
            // version on the next line. The old app, tools and launcher are kept beside the new
            // ones.
            Assert.Equal("0\n2.0\n", File.ReadAllText(Path.Combine(root, "update-trial.txt")));
            Assert.False(Directory.Exists(Path.Combine(root, "update-pending")));
        }

        [Fact]
        public void RollsBackOnTheFourthUnconfirmedStart()
        {
            string root = FolderWithPendingUpdate();
            string trial = Path.Combine(root, "update-trial.txt");
            // This first start applies the update and writes 0. Each of the three starts in the
            // loop raises the count by one.
            Start(root);
            for (int count = 1; count <= 3; count++)
            {
                Assert.Equal(0, Start(root).Code);
                Assert.Equal(count + "\n2.0\n", File.ReadAllText(trial));
            }
            // With the count at 3, this next start restores the old app, records 2.0 in
            // update-failed.txt and deletes the trial file, and it still exits with 0.
            Assert.Equal(0, Start(root).Code);

            Assert.False(File.Exists(Path.Combine(root, "app", "new.txt")));
            Assert.True(File.Exists(Path.Combine(root, "app", "dalneno.exe")));
            Assert.False(Directory.Exists(Path.Combine(root, "app.prev")));
            Assert.Equal("2.0\n", File.ReadAllText(Path.Combine(root, "update-failed.txt")));
            Assert.False(File.Exists(trial));
        }

        [Fact]
        public void CleansUpAfterTheViewerConfirmsTheUpdate()
        {
            string root = FolderWithPendingUpdate();
            Start(root);
            // Deleting update-trial.txt stands for the viewer's confirmation. The next start then
            // removes every backup while keeping the new app.
            File.Delete(Path.Combine(root, "update-trial.txt"));
            Start(root);

            Assert.True(File.Exists(Path.Combine(root, "app", "new.txt")));
            Assert.False(Directory.Exists(Path.Combine(root, "app.prev")));
            Assert.False(Directory.Exists(Path.Combine(root, "tools.prev")));
            Assert.False(File.Exists(Path.Combine(root, "DalneNo.exe.old")));
        }
    }
}
