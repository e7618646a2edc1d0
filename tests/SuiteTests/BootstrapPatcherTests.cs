/*
 * Checks that the bootstrap patcher window, run in a fresh session against the local patch server,
 * applies the newest patcher patch to a file in Bin32, logs its progress and closes on its own.
 */
using System.IO;
using Xunit;

namespace SuiteTests
{
    public class BootstrapPatcherTests
    {
        [Fact]
        public void TheFormPatchesThePatcherFilesAndClosesItself()
        {
            using (var world = new PatchWorld())
            {
                // The same version library the world gives the frontend, so the patcher reads as
                // version 19 and only patch 20 in the inventory applies.
                File.Copy(Path.Combine(TestSupport.OutDir, "VersionDll.dll"), Path.Combine(world.Game.Bin32, "patcher_version.dll"));
                world.Serve("patcher/PatcherPatchInventory.txt", "PatcherPatch_19\r\nPatcherPatch_20\r\n");
                world.Serve("patcher/PatcherPatch_20.zip", PatchData.Zip(
                    "Bin32/notes.txt.newfile", "patched patcher",
                    "Bin32/notes.txt.hash", PatchData.Md5("patched patcher")));

                Assert.True(world.InSession(session => session.RunBootstrapPatcherForm()));

                Assert.Equal("patched patcher", PatchData.Read(world.Game.Bin32, "notes.txt"));
                Assert.Contains("Patching file 1 of 1 - notes.txt", File.ReadAllText(Path.Combine(world.Game.Bin32, "PatcherLogs", "bootstrap_patcher_log.txt")));
            }
        }
    }
}
