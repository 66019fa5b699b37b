/*
 * Checks TraySelfUpdate's argument and file handling: copying a staged file over its target once
 * the old process has exited, refusing to act on incomplete arguments or outside the managed
 * locations, and removing an old update script from the data folder.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Xunit;

namespace TorleNix.Tests {
    public class SelfUpdateTests {
        [Fact]
        public void StagedUpdateReplacesTheTargetOnceTheOldProcessHasExited() {
            string dir = Stubs.TempDir();
            string staged = Path.Combine(dir, ".TorleNix.update.exe");
            string target = Path.Combine(dir, "tray.bin");
            File.WriteAllText(staged, "new");
            File.WriteAllText(target, "old");
            // A short-lived process is started and awaited so the pid given names one that has
            // already exited.
            Process old = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
            old.WaitForExit();
            string pid = old.Id.ToString(CultureInfo.InvariantCulture);
            Assert.True(TraySelfUpdate.TryApplyStagedUpdate(
                new[] { "--apply-update", staged, target, pid, "--silent" }));
            Assert.Equal("new", File.ReadAllText(target));
            // The staged file is consumed by the update.
            Assert.False(File.Exists(staged));
        }

        [Fact]
        public void NothingIsDoneWithoutAnUpdateOrOutsideTheManagedFolder() {
            Assert.False(TraySelfUpdate.TryApplyStagedUpdate(new[] { "--silent" }));
            // --apply-update with only two of its three values is rejected.
            Assert.False(TraySelfUpdate.TryApplyStagedUpdate(new[] { "--apply-update", "a", "b" }));
            string message;
            // The test host runs neither from node_modules nor from StablePath.
            Assert.False(TraySelfUpdate.TryRelocate(out message));
            // Nothing to do leaves an empty message, so Program.Note adds no notice.
            Assert.Equal("", message);
            ServerInfo info = new ServerInfo();
            info.PackageDir = Stubs.TempDir();
            Assert.False(TraySelfUpdate.TryApplyUpdate(info, false, out message));
            Directory.CreateDirectory(Path.Combine(info.PackageDir, "dist"));
            File.WriteAllText(Path.Combine(info.PackageDir, "dist", "TorleNix.exe"), "other build");
            // A TorleNix.exe in the package's dist folder still gives false and no message when no
            // start was requested.
            Assert.False(TraySelfUpdate.TryApplyUpdate(info, false, out message));
            Assert.Equal("", message);
            // A path inside node_modules counts as the npm package; StablePath must not.
            Assert.True(TraySelfUpdate.IsUnderNpmPackage(
                @"C:\Users\me\AppData\Roaming\npm\node_modules\@elvarix\mcp\dist\TorleNix.exe"));
            Assert.False(TraySelfUpdate.IsUnderNpmPackage(TraySelfUpdate.StablePath));
        }

        [Fact]
        public void LegacyUpdateScriptIsRemoved() {
            Directory.CreateDirectory(Paths.DataDir);
            string legacy = Path.Combine(Paths.DataDir, "update-tray.cmd");
            File.WriteAllText(legacy, "@echo off");
            TraySelfUpdate.CleanupLegacyScript();
            Assert.False(File.Exists(legacy));
        }
    }
}
