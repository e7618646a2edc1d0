/*
 * Runs the frontend PatchBot end to end against a local patch server. PatchWorld builds a
 * temporary game at version 19 with a served folder and a port. Each Run patches it in a fresh
 * AppDomain session, answers message boxes in order and returns the events the bot reported. The
 * tests then check game files, the frontend patcher log and the client launch: the maintenance
 * lock, ordered patching, a corrupt pak, the ZTN patch, a bad resumed download, a rolled-back swap
 * and the sentinel.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Ionic.Zip;
using PatchUtil;
using Xunit;

namespace SuiteTests
{
    /// <summary>A game at version 19 (frontend_version.dll) and a stand-in patch server.</summary>
    public sealed class PatchWorld : IDisposable
    {
        /// <summary>
        /// Bin32 holds the files these tests rely on: PatchTarget.dll, the sentinel the patcher
        /// hands its own files to, and the client whose log shows a launch.
        /// </summary>
        public readonly TempGame Game = new TempGame().WithBin("PatchTarget.dll", "BootstrapSentinel.exe", "JALTEVOClient.exe");
        public string ServerRoot { get { return Path.Combine(Game.Root, "server"); } }
        /// <summary>
        /// Chosen once per world; the server listens on it and each session's proxy points at it.
        /// </summary>
        public readonly int Port = PatchData.FreePort();
        private readonly PatchServer.PatchServer m_server;

        public PatchWorld()
        {
            // Gives the game its version 19; deleting this file leaves the game with no local
            // version.
            File.Copy(Path.Combine(TestSupport.OutDir, "VersionDll.dll"), Path.Combine(Game.Bin32, "frontend_version.dll"));
            // Served as open by default so runs go ahead; a test overwrites it with locked.
            Serve("locked_status.txt", "open");
            m_server = new PatchServer.PatchServer(ServerRoot, Port);
        }

        /// <summary>Puts a file under the server's Production folder.</summary>
        public void Serve(string a_relPath, object a_content)
        {
            // Content is a string, written as UTF-8, or a byte[]; missing folders are created.
            PatchData.Write(ServerRoot, "patch/Production/" + a_relPath, a_content);
        }

        /// <summary>
        /// Boxes are answered in the order they appear, and a_failFile is deleted when the bot
        /// reports Finalizing Patch. With a_launchAfter, the game is started from the same session
        /// once patching returns.
        /// </summary>
        public string[] Run(string[] a_boxAnswers, string a_failFile = null, bool a_launchAfter = false)
        {
            return InSession(session =>
            {
                string[] events = session.Run(EPatchType.eFrontend, a_boxAnswers, a_failFile);
                if (a_launchAfter)
                {
                    session.Launch();
                }
                return events;
            });
        }

        /// <summary>Runs a_use on a PatchSession in a fresh AppDomain, prepared for this game.</summary>
        public T InSession<T>(Func<PatchSession, T> a_use)
        {
            AppDomain domain;
            // Each call gets its own domain because PatchBot and Downloader keep their state in
            // statics, so a second Run in one test starts clean.
            var session = PatchSession.Create<PatchSession>(out domain);
            try
            {
                // Routes web requests through the server's port, makes Bin32 the current folder
                // and sets up the download folder under the game root.
                session.Prepare(Game.Bin32, Port);
                return a_use(session);
            }
            finally
            {
                // Unload failures are ignored so that they never hide the result or exception of
                // a_use.
                try { AppDomain.Unload(domain); } catch (Exception) { }
            }
        }

        public string Log()
        {
            return File.ReadAllText(Path.Combine(Game.Bin32, "PatcherLogs", "frontend_patcher_log.txt"));
        }

        public void Dispose()
        {
            // The server stops before the game folder, which holds ServerRoot, is disposed.
            m_server.Dispose();
            Game.Dispose();
        }
    }

    public class PatchBotTests
    {
        [Fact]
        public void MaintenanceLockStopsUnlessOverriddenAndTheConfigAndLogAreKept()
        {
            using (var world = new PatchWorld())
            {
                // With the server locked and only 18 and 19 listed, the bot shows the maintenance
                // box, which Ok dismisses, and then asks to quit.
                world.Serve("locked_status.txt", "locked");
                world.Serve("frontend/FrontendPatchInventory.txt", "FrontendPatch_18\r\nFrontendPatch_19\r\n");
                string[] events = world.Run(new[] { "Ok" });
                Assert.Contains(events, e => e.StartsWith("box: ") && e.Contains("undergoing maintenance"));
                Assert.Contains("quit", events);
                // The locked run still leaves PatchBot.cfg holding skipProxy=0.
                Assert.Equal("skipProxy=0", File.ReadAllText(Path.Combine(world.Game.Bin32, "PatchBot.cfg")));

                // The override file lets the run ignore the lock; local version 19 is the last one
                // listed, so nothing is downloaded.
                File.WriteAllText(Path.Combine(world.Game.Bin32, "lock_override.txt"), "");
                File.WriteAllText(Path.Combine(world.Game.Bin32, "PatchBot.cfg"), "## test\r\nskipProxy=0\r\nbufferSize=512\r\n");
                events = world.Run(new string[0]);
                Assert.Contains("complete: Already up-to-date", events);
                Assert.DoesNotContain("quit", events);
                Assert.Contains("Config file specified a buffer size of 512 bytes.", world.Log());
                Assert.Contains("Found the manual override", world.Log());
                // After the second run, exactly one earlier log sits in backups.
                Assert.Single(Directory.GetFiles(Path.Combine(world.Game.Bin32, "PatcherLogs", "backups")));
            }
        }

        [Fact]
        public void PatchesAfterTheLocalVersionAreAppliedInOrderThenTheGameStarts()
        {
            using (var world = new PatchWorld())
            {
                string game = world.Game.Game;
                PatchData.Write(game, "keep.txt", "hello world");
                PatchData.Write(game, "old.txt", "bye");
                PatchData.Write(game, "olddir/x.txt", "x");
                PatchData.Write(game, "bad.txt", "corrupted");
                PatchData.Write(game, "data.pak", PatchData.Zip("inner.txt", "alpha beta", "gone.txt", "x"));
                world.Serve("live/bad.txt", "good content, patched");
                // 18 and 19 are at or below the local version and are skipped; 20 and then 21
                // apply in order.
                world.Serve("frontend/FrontendPatchInventory.txt", "FrontendPatch_18\r\nFrontendPatch_19\r\nFrontendPatch_20\r\nFrontendPatch_21\r\n");
                // Beside a .patch, the .hash is the MD5 of the file before patching; beside a
                // .newfile, it is the MD5 of the new content. bad.txt holds corrupted, not good
                // content, so its hash fails and it is fetched whole from live, unpatched.
                world.Serve("frontend/FrontendPatch_20.zip", PatchData.Zip(
                    "new/added.txt.newfile", "added",
                    "new/added.txt.hash", PatchData.Md5("added"),
                    "old.txt.delete", "",
                    "olddir/.delete", "",
                    "keep.txt.patch", PatchData.Hunk(0, 5, "HELLO"),
                    "keep.txt.hash", PatchData.Md5("hello world"),
                    "bad.txt.patch", PatchData.Hunk(0, 4, "GOOD"),
                    "bad.txt.hash", PatchData.Md5("good content"),
                    "data.pak.patch", PatchData.Zip(
                        "inner.txt.patch", PatchData.Hunk(0, 5, "ALPHA"),
                        "inner.txt.hash", PatchData.Md5("alpha beta"),
                        "gone.txt.delete", "",
                        "fresh.txt.newfile", "fresh",
                        "fresh.txt.hash", PatchData.Md5("fresh"))));
                // Patch 21 builds on 20: hunk 0 to 5 turned hello world into HELLO world, and
                // Hunk(11, 11, !) inserts at its end, giving HELLO world!
                world.Serve("frontend/FrontendPatch_21.zip", PatchData.Zip(
                    "keep.txt.patch", PatchData.Hunk(11, 11, "!"),
                    "keep.txt.hash", PatchData.Md5("HELLO world")));

                string[] events = world.Run(new string[0], null, true);

                Assert.Equal(new[] { "complete: Update complete", "process complete" }, events);
                Assert.Equal("HELLO world!", PatchData.Read(game, "keep.txt"));
                Assert.Equal("added", PatchData.Read(game, "new/added.txt"));
                Assert.False(File.Exists(Path.Combine(game, "old.txt")));
                Assert.False(Directory.Exists(Path.Combine(game, "olddir")));
                Assert.Equal("good content, patched", PatchData.Read(game, "bad.txt"));
                using (var pak = ZipFile.Read(Path.Combine(game, "data.pak")))
                {
                    // The nested zip in data.pak.patch changed the pak's entries: inner.txt was
                    // patched, gone.txt deleted and fresh.txt added.
                    Assert.Equal(new[] { "fresh.txt", "inner.txt" }, pak.Entries.Select(e => e.FileName).OrderBy(n => n));
                    var inner = new MemoryStream();
                    pak["inner.txt"].Extract(inner);
                    Assert.Equal("ALPHA beta", System.Text.Encoding.UTF8.GetString(inner.ToArray()));
                }
                // Temporary names containing __, such as the __new files swapped in, are all
                // cleaned up.
                Assert.Empty(Directory.GetFiles(game, "*__*", SearchOption.AllDirectories));
                string clientLog = Path.Combine(world.Game.Bin32, "JALTEVOClient.log");
                // The client's log appears only after the launch, so this polls for up to ten
                // seconds.
                for (int i = 0; i < 100 && !File.Exists(clientLog); i++) Thread.Sleep(100);
                Assert.Contains("started with [flowthru]", File.ReadAllText(clientLog));
            }
        }

        [Fact]
        public void ACorruptPakIsFetchedFromLiveInsteadOfPatched()
        {
            using (var world = new PatchWorld())
            {
                // Damage flips a byte of the stored entry so extracting inner.txt fails its CRC
                // check.
                PatchData.Write(world.Game.Game, "data.pak", PatchData.Damage(PatchData.Zip("inner.txt", "alpha beta"), "alpha beta"));
                byte[] live = PatchData.Zip("inner.txt", "ALPHA beta");
                world.Serve("live/data.pak", live);
                world.Serve("frontend/FrontendPatchInventory.txt", "FrontendPatch_19\r\nFrontendPatch_20\r\n");
                world.Serve("frontend/FrontendPatch_20.zip", PatchData.Zip("data.pak.patch", PatchData.Zip(
                    "inner.txt.patch", PatchData.Hunk(0, 5, "ALPHA"),
                    "inner.txt.hash", PatchData.Md5("alpha beta"))));

                Assert.Contains("complete: Update complete", world.Run(new string[0]));
                // The live copy replaces the pak byte for byte, with no patch applied.
                Assert.Equal(live, File.ReadAllBytes(Path.Combine(world.Game.Game, "data.pak")));
                Assert.Contains("Caught a pak corrupted exception.", world.Log());
            }
        }

        [Fact]
        public void AnUnlistedOrMissingLocalVersionGetsTheZtnPatch()
        {
            using (var world = new PatchWorld())
            {
                // Local version 19 is not in the list, so the bot falls back to FrontendPatch_ZTN.
                world.Serve("frontend/FrontendPatchInventory.txt", "FrontendPatch_20\r\n");
                world.Serve("frontend/FrontendPatch_ZTN.zip", PatchData.Zip("full.txt.newfile", "everything", "full.txt.hash", PatchData.Md5("everything")));
                Assert.Contains("complete: Update complete", world.Run(new string[0]));
                Assert.Equal("everything", PatchData.Read(world.Game.Game, "full.txt"));

                // With no version library there is no local version, and that case also takes the
                // ZTN patch.
                File.Delete(Path.Combine(world.Game.Bin32, "frontend_version.dll"));
                File.Delete(Path.Combine(world.Game.Game, "full.txt"));
                Assert.Contains("complete: Update complete", world.Run(new string[0]));
                Assert.Equal("everything", PatchData.Read(world.Game.Game, "full.txt"));
            }
        }

        [Fact]
        public void APartialDownloadIsResumedAndAHashMismatchAsksToRetry()
        {
            using (var world = new PatchWorld())
            {
                byte[] zip = PatchData.Zip("a.txt.newfile", "resumed", "a.txt.hash", PatchData.Md5("resumed"));
                world.Serve("frontend/FrontendPatchInventory.txt", "FrontendPatch_19\r\nFrontendPatch_20\r\n");
                world.Serve("frontend/FrontendPatch_20.zip", zip);
                // A partial download whose first half is wrong: resuming keeps it, so the hash fails.
                PatchData.Write(world.Game.Root, "JALTEVOUpdate/FrontendPatch_20.zip." + PatchData.Md5(zip), new byte[zip.Length / 2]);

                // The partial file sits under Root\JALTEVOUpdate, named after the patch plus the
                // zip's MD5. Retry on the corrupt box then succeeds and gives a.txt its content.
                string[] events = world.Run(new[] { "Retry" });

                Assert.Contains(events, e => e.StartsWith("box: ") && e.Contains("The downloaded file is corrupt"));
                Assert.Contains("complete: Update complete", events);
                Assert.Equal("resumed", PatchData.Read(world.Game.Game, "a.txt"));
            }
        }

        [Fact]
        public void AFailedSwapRollsBackTheFilesAlreadySwapped()
        {
            using (var world = new PatchWorld())
            {
                string game = world.Game.Game;
                PatchData.Write(game, "sub/first.txt", "first");
                PatchData.Write(game, "second.txt", "second");
                world.Serve("frontend/FrontendPatchInventory.txt", "FrontendPatch_19\r\nFrontendPatch_20\r\n");
                // Subfolders are patched before the files beside them, so first.txt is swapped first.
                world.Serve("frontend/FrontendPatch_20.zip", PatchData.Zip(
                    "sub/first.txt.patch", PatchData.Hunk(0, 5, "FIRST"),
                    "sub/first.txt.hash", PatchData.Md5("first"),
                    "second.txt.patch", PatchData.Hunk(0, 6, "SECOND"),
                    "second.txt.hash", PatchData.Md5("second")));

                // second.txt__new is deleted once Finalizing Patch is reported, so swapping
                // second.txt fails after sub/first.txt has already been swapped.
                string[] events = world.Run(new string[0], Path.Combine(game, "second.txt__new"));

                Assert.Contains("quit", events);
                // Both files keep their old content because the rollback undid the first swap.
                Assert.Equal("first", PatchData.Read(game, "sub/first.txt"));
                Assert.Equal("second", PatchData.Read(game, "second.txt"));
                Assert.Contains("Failed swapping files!!!", world.Log());
            }
        }

        [Fact]
        public void APatcherFileInUseIsHandedToTheSentinel()
        {
            using (var world = new PatchWorld())
            {
                string bin32 = world.Game.Bin32;
                PatchData.Write(bin32, "PatchBot.dll", "old bot");
                world.Serve("frontend/FrontendPatchInventory.txt", "FrontendPatch_19\r\nFrontendPatch_20\r\n");
                world.Serve("frontend/FrontendPatch_20.zip", PatchData.Zip(
                    "Bin32/PatchBot.dll.patch", PatchData.Hunk(0, 3, "new"),
                    "Bin32/PatchBot.dll.hash", PatchData.Md5("old bot")));

                // A change to Bin32/PatchBot.dll is not swapped during the run; the sentinel is
                // started to replace it instead, so no quit is asked.
                string[] events = world.Run(new string[0]);

                Assert.DoesNotContain("quit", events);
                Assert.Contains("Starting Sentinel...", world.Log());
                // The sentinel replaces the file after Run returns, so this polls for up to ten
                // seconds for new bot.
                for (int i = 0; i < 100 && PatchData.Read(bin32, "PatchBot.dll") != "new bot"; i++) Thread.Sleep(100);
                Assert.Equal("new bot", PatchData.Read(bin32, "PatchBot.dll"));
            }
        }
    }
}
