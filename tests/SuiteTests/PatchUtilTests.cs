/*
 * Exercises the PatchUtil helpers one behaviour per test: reading version, target and server from
 * the DLLs in a game's Bin32 folder, patch file suffixes and inventory lines, relative paths,
 * finding the bin folder, server addresses per target, a window region built from a bitmap,
 * choosing the temp folder through dialogs, and a download whose checksum comes from an ETag.
 * Tests that touch disk wrap their work in a TempGame, whose Dispose restores the working
 * directory and the TEMPFOLDER registry values. Each dialog answer runs on a thread started before
 * the call that shows the dialog and is read back after that call returns.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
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
                // With no DLL copied yet, the frontend version reads as -1 and the target falls
                // back to production, whose server is found from the game folder too.
                Assert.Equal(-1, PatchUtilities.getVersionFromFile(game.Game, EPatchType.eFrontend));
                Assert.Equal(EPatchTarget.eProduction, PatchUtilities.getPatchTargetFromFile(game.Bin32));
                Assert.Equal("http://patcher.example/patch/Production/", PatchUtilities.getPatchServerFromFile(game.Game));

                // The copy takes whatever name getVersionDllName gives the frontend; with it and
                // PatchTarget.dll in Bin32 the frontend version reads 19.
                File.Copy(Path.Combine(TestSupport.OutDir, "VersionDll.dll"), Path.Combine(game.Bin32, PatchUtilities.getVersionDllName(EPatchType.eFrontend)));
                game.WithBin("PatchTarget.dll");
                Assert.Equal(19, PatchUtilities.getVersionFromFile(game.Game, EPatchType.eFrontend));
                // Only the frontend's DLL was added, so the patcher's version stays -1.
                Assert.Equal(-1, PatchUtilities.getVersionFromFile(game.Game, EPatchType.ePatcher));
                Assert.Equal(EPatchTarget.eProduction, PatchUtilities.getPatchTargetFromFile(game.Bin32));
                // Bin32 here and the game folder earlier must give the same server.
                Assert.Equal("http://patcher.example/patch/Production/", PatchUtilities.getPatchServerFromFile(game.Bin32));
                // The inventory address is the server plus "frontend/" plus the frontend inventory
                // file name.
                Assert.Equal("http://patcher.example/patch/Production/frontend/FrontendPatchInventory.txt",
                    PatchUtilities.getPatchInventoryUriFromFile(EPatchType.eFrontend, EPatchTarget.eProduction, game.Bin32).ToString());
                // For the patcher the server address gains "patcher/" and no file name.
                Assert.Equal("http://patcher.example/patch/Production/patcher/",
                    PatchUtilities.getPatchServerUriFromFile(EPatchType.ePatcher, false, game.Bin32));

                // Root lies above the game folder, so no Bin32 is found from it: the version is -1
                // and the server is empty.
                Assert.Equal(-1, PatchUtilities.getVersionFromFile(game.Root, EPatchType.eFrontend));
                Assert.Equal("", PatchUtilities.getPatchServerFromFile(game.Root));
            }
        }

        [Fact]
        public void PatchFileNamesGiveTheirOp()
        {
            Assert.Equal(EPatchOp.eNewFile, PatchUtilities.getPatchOp(new FileInfo("a.txt.newfile")));
            Assert.Equal(EPatchOp.eDeleteFile, PatchUtilities.getPatchOp(new FileInfo("a.txt.delete")));
            // A bare ".delete" with no name before it means a directory is to be deleted.
            Assert.Equal(EPatchOp.eDeleteDir, PatchUtilities.getPatchOp(new FileInfo(".delete")));
            Assert.Equal(EPatchOp.ePatchFile, PatchUtilities.getPatchOp(new FileInfo("a.txt.patch")));
            Assert.Equal(EPatchOp.eHashFile, PatchUtilities.getPatchOp(new FileInfo("a.txt.hash")));
            Assert.Equal(EPatchOp.eManifestFile, PatchUtilities.getPatchOp(new FileInfo("a.manifest")));
            // A name with no known patch suffix is invalid rather than an error.
            Assert.Equal(EPatchOp.eInvalidPatchFile, PatchUtilities.getPatchOp(new FileInfo("a.txt")));

            // Only the last suffix is removed and the folder part is kept.
            Assert.Equal("dir/a.pak", PatchUtilities.stripPatchFileExt("dir/a.pak.patch"));
            Assert.Equal("a.txt", PatchUtilities.stripPatchFileExt("a.txt.newfile"));
            Assert.Equal("a.txt", PatchUtilities.stripPatchFileExt("a.txt.delete"));
            // A ".hash" name has no strippable suffix and throws a plain Exception.
            Assert.Throws<Exception>(() => PatchUtilities.stripPatchFileExt("a.txt.hash"));
        }

        [Fact]
        public void InventoryEntriesGiveVersions()
        {
            // The version is the number after the underscore; a line with none gives -1.
            Assert.Equal(12, PatchUtilities.getPatchInvEntryVersion("FrontendPatch_12"));
            Assert.Equal(-1, PatchUtilities.getPatchInvEntryVersion("x\r"));
            // Lines may end in "\r\n" or "\n" and blank lines are skipped; the largest number
            // wins, so 3, 31, 20 gives 31 whatever their order.
            Assert.Equal(31, PatchUtilities.getLatestVersion("FrontendPatch_3\r\nFrontendPatch_31\r\n\r\nFrontendPatch_20\n"));
            // Only blank lines means no version, so -1.
            Assert.Equal(-1, PatchUtilities.getLatestVersion("\n\n"));
        }

        [Fact]
        public void RelativePathsStripTheBaseOrThrow()
        {
            string sep = Path.DirectorySeparatorChar.ToString();
            // baseDir ends in a backslash whatever the platform's separator, while the next check
            // passes the same folder with no trailing separator; both must give a result with no
            // leading separator.
            string baseDir = Path.GetTempPath() + "patchFiles\\";
            string full = Path.Combine(Path.GetTempPath(), "patchFiles", "sub", "x.txt");
            Assert.Equal("sub" + sep + "x.txt", PatchUtilities.getRelPath(full, baseDir));
            Assert.Equal("sub" + sep + "x.txt", PatchUtilities.getRelPath(full, Path.Combine(Path.GetTempPath(), "patchFiles")));
            // A folder relative to itself is the empty string.
            Assert.Equal("", PatchUtilities.getRelDirPath(Path.GetTempPath(), Path.GetTempPath()));
            // A path outside the base throws, with a message that names the mismatch.
            var e = Assert.Throws<Exception>(() => PatchUtilities.getRelPath(Path.Combine(Path.GetTempPath(), "other", "x.txt"), baseDir));
            Assert.Contains("does not start with", e.Message);
        }

        [Fact]
        public void BinDirIsFoundFromTheGameOrItsBootstrapperFolder()
        {
            using (var game = new TempGame())
            {
                // Bin64 and Bootstrapper are added beside Bin32 so getBinDir has to choose; it
                // picks Bin32 from the game folder, from Bin32 itself and from Bootstrapper.
                Directory.CreateDirectory(Path.Combine(game.Game, "Bin64"));
                Directory.CreateDirectory(Path.Combine(game.Game, "Bootstrapper"));
                Assert.Equal("Bin32", PatchUtilities.getBinDir(game.Game).Name);
                Assert.Equal("Bin32", PatchUtilities.getBinDir(game.Bin32).Name);
                Assert.Equal("Bin32", PatchUtilities.getBinDir(Path.Combine(game.Game, "Bootstrapper")).Name);
                // Root has no Bin32 below it, and a folder that does not exist gives null rather
                // than an exception.
                Assert.Null(PatchUtilities.getBinDir(game.Root));
                Assert.Null(PatchUtilities.getBinDir(Path.Combine(game.Root, "missing")));
            }
        }

        [Fact]
        public void ServerAddressesFollowTheTarget()
        {
            // Each target has its own base address; the test stage is on a different host from the
            // others.
            Assert.Equal("http://patcher.example/patch/qa/", PatchUtilities.getPatchServerBaseUri(EPatchTarget.eDevStage));
            Assert.Equal("http://patcher.example/patch/PublicTest/", PatchUtilities.getPatchServerBaseUri(EPatchTarget.ePublicTest));
            Assert.Equal("http://patcher-test.example/test/", PatchUtilities.getPatchServerBaseUri(EPatchTarget.eTestStage));
            // An invalid target throws ArgumentException here, but a plain Exception from
            // getPatchTargetString.
            Assert.Throws<ArgumentException>(() => PatchUtilities.getPatchServerBaseUri(EPatchTarget.eInvalidTarget));
            // The patcher inventory for Stable is the Stable base plus "patcher/" and the
            // inventory file name.
            Assert.Equal("http://patcher.example/patch/Stable/patcher/PatcherPatchInventory.txt",
                PatchUtilities.getVariablePatchInventoryUri(EPatchType.ePatcher, EPatchTarget.eStable).ToString());
            Assert.Equal("Stage", PatchUtilities.getPatchTargetString(EPatchTarget.eLiveStage));
            Assert.Throws<Exception>(() => PatchUtilities.getPatchTargetString(EPatchTarget.eInvalidTarget));
        }

        [Fact]
        public void RegionLeavesOutTheTransparencyKey()
        {
            // A 4 by 3 bitmap with column 1 and row 2 in magenta, so the black pixels left are
            // (0,0), (2,0), (3,0), (0,1), (2,1) and (3,1).
            using (var bmp = new Bitmap(4, 3))
            {
                for (int x = 0; x < 4; x++)
                    for (int y = 0; y < 3; y++)
                        bmp.SetPixel(x, y, x == 1 || y == 2 ? Color.Magenta : Color.Black);
                using (Region region = PatchUtilities.getRegionFast(bmp, Color.Magenta, 1))
                {
                    // (0,0) and (3,1) are black and inside; (1,0) is in the magenta column and
                    // (2,2) in the magenta row, so both are left out.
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
                // Run from Bin32, the default offered is a folder beside the game folder in Root;
                // TrimEnd is there because the returned path may end in a separator.
                Directory.SetCurrentDirectory(game.Bin32);
                var answered = TestSupport.AnswerBox("Use Default");
                string chosen = PatchUtilities.checkTempDirectory(EPatchTarget.eTestStage, true);
                Assert.Contains("Would you like to use this location", answered());
                Assert.Equal(Path.Combine(game.Root, "JALTEVOUpdate"), chosen.TrimEnd('/', '\\'));
                Assert.True(Directory.Exists(chosen));

                // The working directory is moved to Root and the call runs on a thread that must
                // end within 10 s with no box answered, so the folder has to come from the saved
                // setting.
                Directory.SetCurrentDirectory(game.Root);
                string again = null;
                var second = new Thread(() => again = PatchUtilities.checkTempDirectory(EPatchTarget.eTestStage, false));
                second.Start();
                Assert.True(second.Join(10000), "asked again");
                Assert.Equal(chosen, again);

                // A custom folder that already has the default's name is taken as it is.
                string custom = Path.Combine(game.Root, "custom", "JALTEVOUpdate");
                Directory.CreateDirectory(custom);
                // The background thread clicks "Set Custom", walks the folder browser to the
                // custom path, then answers an "Ok" box within 5 s.
                new Thread(() =>
                {
                    TestSupport.AnswerBox("Set Custom")();
                    PickFolder(custom);
                    TestSupport.AnswerBox("Ok", 5000)();
                }) { IsBackground = true }.Start();
                // The custom folder is returned right after choosing it and again on a later call
                // that does not ask.
                Assert.Equal(custom, PatchUtilities.checkTempDirectory(EPatchTarget.eTestStage, true).TrimEnd('/', '\\'));
                Assert.Equal(custom, PatchUtilities.checkTempDirectory(EPatchTarget.eTestStage, false).TrimEnd('/', '\\'));
            }
        }

        /// <summary>
        /// Picks a_path in the folder browser as a user would, node by node from My Computer and
        /// the file system's root (the node whose RealPath is "/" in Mono's dialog), then clicks OK.
        /// </summary>
        private static void PickFolder(string a_path)
        {
            // Polls for up to 10 s, in 100 ms steps, for the browser to show; OpenForms may change
            // while this thread enumerates it, which throws InvalidOperationException.
            Form dialog = null;
            for (int i = 0; i < 100 && dialog == null; i++, Thread.Sleep(100))
            {
                try { dialog = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Visible && f.Text == "Browse For Folder"); }
                catch (InvalidOperationException) { }
            }
            TreeView tree = null;
            // The tree and its nodes are touched only through Invoke, on the dialog's own thread.
            dialog.Invoke((MethodInvoker)delegate { tree = TestSupport.AllControls(dialog).OfType<TreeView>().Single(); });
            TreeNode node = null;
            // RemoveEmptyEntries drops the empty part before an absolute path's leading '/', since
            // the root is already matched by "/".
            foreach (string part in new[] { "My Computer", "/" }.Concat(a_path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)))
            {
                TreeNode found = null;
                for (int i = 0; i < 100 && found == null; i++, Thread.Sleep(100))
                {
                    dialog.Invoke((MethodInvoker)delegate
                    {
                        // The first level is searched among the children of the tree's first node;
                        // the root node is matched by its RealPath, read through reflection.
                        found = (node == null ? tree.Nodes[0].Nodes : node.Nodes).Cast<TreeNode>().FirstOrDefault(n => n.Text == part
                            || part == "/" && (string)n.GetType().GetProperty("RealPath").GetValue(n) == part);
                    });
                }
                node = found;
                // Each matched node is expanded so that its children exist when the next part is
                // polled for.
                dialog.Invoke((MethodInvoker)delegate { tree.SelectedNode = node; node.Expand(); });
            }
            dialog.Invoke((MethodInvoker)delegate { TestSupport.AllControls(dialog).OfType<Button>().First(b => b.Text == "OK").PerformClick(); });
        }

        [Fact]
        public void ADownloadTakesItsMd5FromAnETagWithoutASize()
        {
            // The server thread answers every request with the data and its MD5 as a quoted ETag,
            // and never sets a content length.
            byte[] data = Encoding.UTF8.GetBytes("patch data");
            int port = PatchData.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerResponse response;
                    // GetContext throws once the listener is closed, which ends the server thread.
                    try { response = listener.GetContext().Response; }
                    catch (Exception) { return; }
                    response.Headers["ETag"] = "\"" + PatchData.Md5(data) + "\"";
                    response.OutputStream.Write(data, 0, data.Length);
                    response.Close();
                }
            }) { IsBackground = true }.Start();
            // The target's folder is new and is not created by the test, so the download itself
            // has to create it.
            string target = Path.Combine(Path.GetTempPath(), "etag_" + Guid.NewGuid().ToString("N"), "p.zip");
            try
            {
                var downloader = new Downloader();
                // The returned MD5 is the ETag with its quotes removed, and the file holds exactly
                // the bytes served.
                Assert.Equal(PatchData.Md5(data), downloader.DownloadSingleFile(target, "http://127.0.0.1:" + port + "/p.zip"));
                Assert.Equal(data, File.ReadAllBytes(target));
                Assert.Equal(PatchData.Md5(data), downloader.GetRemoteMD5Hash("http://127.0.0.1:" + port + "/p.zip"));
            }
            finally
            {
                // Closing the listener ends the server thread; the folder is deleted even when an
                // assertion fails.
                listener.Close();
                Directory.Delete(Path.GetDirectoryName(target), true);
            }
        }

        [Fact]
        public void ACopyThatFailsIsReported()
        {
            // A random name in the temp folder names no file, so the copy has to fail with an
            // exception.
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Assert.ThrowsAny<Exception>(() => PatchUtilities.safeCopyFile(missing, missing + "_copy"));
        }
    }
}
