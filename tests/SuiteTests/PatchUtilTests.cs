using System;
using System.Drawing;
using System.IO;
using System.Threading;
using PatchUtil;
using Xunit;

namespace SuiteTests
{
    public class PatchUtilTests
    {
        [Fact]
        public void VersionAndTargetAreReadFromTheBin32Dlls()
        {
            using (var game = new TempGame())
            {
                Assert.Equal(-1, PatchUtilities.getVersionFromFile(game.Game, EPatchType.eFrontend));
                Assert.Equal(EPatchTarget.eProduction, PatchUtilities.getPatchTargetFromFile(game.Bin32));
                Assert.Equal("http://patcher.example/patch/Production/", PatchUtilities.getPatchServerFromFile(game.Game));

                File.Copy(Path.Combine(TestSupport.OutDir, "VersionDll.dll"), Path.Combine(game.Bin32, PatchUtilities.getVersionDllName(EPatchType.eFrontend)));
                game.WithBin("PatchTarget.dll");
                Assert.Equal(19, PatchUtilities.getVersionFromFile(game.Game, EPatchType.eFrontend));
                Assert.Equal(-1, PatchUtilities.getVersionFromFile(game.Game, EPatchType.ePatcher));
                Assert.Equal(EPatchTarget.eProduction, PatchUtilities.getPatchTargetFromFile(game.Bin32));
                Assert.Equal("http://patcher.example/patch/Production/", PatchUtilities.getPatchServerFromFile(game.Bin32));
                Assert.Equal("http://patcher.example/patch/Production/frontend/FrontendPatchInventory.txt",
                    PatchUtilities.getPatchInventoryUriFromFile(EPatchType.eFrontend, EPatchTarget.eProduction, game.Bin32).ToString());
                Assert.Equal("http://patcher.example/patch/Production/patcher/",
                    PatchUtilities.getPatchServerUriFromFile(EPatchType.ePatcher, false, game.Bin32));

                Assert.Equal(-1, PatchUtilities.getVersionFromFile(game.Root, EPatchType.eFrontend));
                Assert.Equal("", PatchUtilities.getPatchServerFromFile(game.Root));
            }
        }

        [Fact]
        public void PatchFileNamesGiveTheirOp()
        {
            Assert.Equal(EPatchOp.eNewFile, PatchUtilities.getPatchOp(new FileInfo("a.txt.newfile")));
            Assert.Equal(EPatchOp.eDeleteFile, PatchUtilities.getPatchOp(new FileInfo("a.txt.delete")));
            Assert.Equal(EPatchOp.eDeleteDir, PatchUtilities.getPatchOp(new FileInfo(".delete")));
            Assert.Equal(EPatchOp.ePatchFile, PatchUtilities.getPatchOp(new FileInfo("a.txt.patch")));
            Assert.Equal(EPatchOp.eHashFile, PatchUtilities.getPatchOp(new FileInfo("a.txt.hash")));
            Assert.Equal(EPatchOp.eManifestFile, PatchUtilities.getPatchOp(new FileInfo("a.manifest")));
            Assert.Equal(EPatchOp.eInvalidPatchFile, PatchUtilities.getPatchOp(new FileInfo("a.txt")));

            Assert.Equal("dir/a.pak", PatchUtilities.stripPatchFileExt("dir/a.pak.patch"));
            Assert.Equal("a.txt", PatchUtilities.stripPatchFileExt("a.txt.newfile"));
            Assert.Equal("a.txt", PatchUtilities.stripPatchFileExt("a.txt.delete"));
            Assert.Throws<Exception>(() => PatchUtilities.stripPatchFileExt("a.txt.hash"));
        }

        [Fact]
        public void InventoryEntriesGiveVersions()
        {
            Assert.Equal(12, PatchUtilities.getPatchInvEntryVersion("FrontendPatch_12"));
            Assert.Equal(-1, PatchUtilities.getPatchInvEntryVersion("x\r"));
            Assert.Equal(31, PatchUtilities.getLatestVersion("FrontendPatch_3\r\nFrontendPatch_31\r\n\r\nFrontendPatch_20\n"));
            Assert.Equal(-1, PatchUtilities.getLatestVersion("\n\n"));
        }

        [Fact]
        public void RelativePathsStripTheBaseOrThrow()
        {
            string sep = Path.DirectorySeparatorChar.ToString();
            string baseDir = Path.GetTempPath() + "patchFiles\\";
            string full = Path.Combine(Path.GetTempPath(), "patchFiles", "sub", "x.txt");
            Assert.Equal("sub" + sep + "x.txt", PatchUtilities.getRelPath(full, baseDir));
            Assert.Equal("", PatchUtilities.getRelDirPath(Path.GetTempPath(), Path.GetTempPath()));
            var e = Assert.Throws<Exception>(() => PatchUtilities.getRelPath(Path.Combine(Path.GetTempPath(), "other", "x.txt"), baseDir));
            Assert.Contains("does not start with", e.Message);
        }

        [Fact]
        public void BinDirIsFoundFromTheGameOrItsBootstrapperFolder()
        {
            using (var game = new TempGame())
            {
                Directory.CreateDirectory(Path.Combine(game.Game, "Bin64"));
                Directory.CreateDirectory(Path.Combine(game.Game, "Bootstrapper"));
                Assert.Equal("Bin32", PatchUtilities.getBinDir(game.Game).Name);
                Assert.Equal("Bin32", PatchUtilities.getBinDir(game.Bin32).Name);
                Assert.Equal("Bin32", PatchUtilities.getBinDir(Path.Combine(game.Game, "Bootstrapper")).Name);
                Assert.Null(PatchUtilities.getBinDir(game.Root));
                Assert.Null(PatchUtilities.getBinDir(Path.Combine(game.Root, "missing")));
            }
        }

        [Fact]
        public void ServerAddressesFollowTheTarget()
        {
            Assert.Equal("http://patcher.example/patch/qa/", PatchUtilities.getPatchServerBaseUri(EPatchTarget.eDevStage));
            Assert.Equal("http://patcher.example/patch/PublicTest/", PatchUtilities.getPatchServerBaseUri(EPatchTarget.ePublicTest));
            Assert.Equal("http://patcher-test.example/test/", PatchUtilities.getPatchServerBaseUri(EPatchTarget.eTestStage));
            Assert.Throws<ArgumentException>(() => PatchUtilities.getPatchServerBaseUri(EPatchTarget.eInvalidTarget));
            Assert.Equal("http://patcher.example/patch/Stable/patcher/PatcherPatchInventory.txt",
                PatchUtilities.getVariablePatchInventoryUri(EPatchType.ePatcher, EPatchTarget.eStable).ToString());
            Assert.Equal("Stage", PatchUtilities.getPatchTargetString(EPatchTarget.eLiveStage));
            Assert.Throws<Exception>(() => PatchUtilities.getPatchTargetString(EPatchTarget.eInvalidTarget));
        }

        [Fact]
        public void RegionLeavesOutTheTransparencyKey()
        {
            using (var bmp = new Bitmap(4, 3))
            {
                for (int x = 0; x < 4; x++)
                    for (int y = 0; y < 3; y++)
                        bmp.SetPixel(x, y, x == 1 || y == 2 ? Color.Magenta : Color.Black);
                using (Region region = PatchUtilities.getRegionFast(bmp, Color.Magenta, 1))
                {
                    Assert.True(region.IsVisible(0, 0));
                    Assert.True(region.IsVisible(3, 1));
                    Assert.False(region.IsVisible(1, 0));
                    Assert.False(region.IsVisible(2, 2));
                }
            }
        }

        [Fact]
        public void TempFolderIsAskedForThenKeptInTheRegistry()
        {
            using (var game = new TempGame())
            {
                Directory.SetCurrentDirectory(game.Bin32);
                var answered = TestSupport.AnswerBox("Use Default");
                string chosen = PatchUtilities.checkTempDirectory(EPatchTarget.eTestStage, true);
                Assert.Contains("Would you like to use this location", answered());
                Assert.Equal(Path.Combine(game.Root, "JALTEVOUpdate"), chosen.TrimEnd('/', '\\'));
                Assert.True(Directory.Exists(chosen));

                Directory.SetCurrentDirectory(game.Root);
                string again = null;
                var second = new Thread(() => again = PatchUtilities.checkTempDirectory(EPatchTarget.eTestStage, false));
                second.Start();
                Assert.True(second.Join(10000), "asked again");
                Assert.Equal(chosen, again);
            }
        }
    }
}
