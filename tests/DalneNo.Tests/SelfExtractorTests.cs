/*
 * Runs the published self-extractor under mono against fresh temp folders. One test checks that
 * extraction yields exactly the launcher and app/dalneno.exe, and that the launcher then runs the
 * viewer from app/ with its argument passed on. The other checks refusal of an existing DalneNo
 * folder and of a missing target.
 */
using System.IO;
using Xunit;

namespace DalneNo.Tests
{
    public class SelfExtractorTests
    {
        private static readonly string Extractor = Programs.Built("004_Publish/src/DalneNo-Header/Publish", "net48", "DalneNo-Portable.exe");

        [Fact]
        public void ExtractsThePortableFolderWhoseLauncherStartsTheViewer()
        {
            string parent = Programs.NewFolder();
            Outcome run = Programs.Mono(parent, Extractor, "--extract", parent);
            Assert.Equal(0, run.Code);

            string root = Path.Combine(parent, "DalneNo");
            Assert.Equal(new[] { Path.Combine(root, "DalneNo.exe"), Path.Combine(root, "app", "dalneno.exe") },
                Directory.GetFiles(root, "*", SearchOption.AllDirectories));
            Outcome started = Programs.Mono(parent, Path.Combine(root, "DalneNo.exe"), "--core-selftest");
            Assert.Equal(0, started.Code);
            // The viewer echoes its working directory and arguments, proving the launcher switches
            // into app/ and forwards --core-selftest.
            Assert.Equal("cwd: " + Path.Combine(root, "app") + "\narg: --core-selftest\n", started.Output);
        }

        [Fact]
        public void RefusesAnExistingDalneNoFolderAndOtherArguments()
        {
            string parent = Programs.NewFolder();
            Directory.CreateDirectory(Path.Combine(parent, "DalneNo"));
            Outcome existing = Programs.Mono(parent, Extractor, "--extract", parent);
            Assert.Equal(1, existing.Code);
            Assert.Contains("DalneNo already exists here.", existing.Error);
            // The existing folder must stay empty, so refusal happens before anything is written.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(parent, "DalneNo")));

            // Without the target folder argument the exit code is 2, distinct from the 1 used for
            // an existing folder.
            Assert.Equal(2, Programs.Mono(parent, Extractor, "--extract").Code);
        }
    }
}
