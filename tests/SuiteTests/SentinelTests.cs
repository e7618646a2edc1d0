/*
 * Runs the built BootstrapSentinel under Mono in a Bin32 folder where a.dll and a read-only b.exe
 * each have a "__sentinel" copy. The sentinel must copy each new file over its target, leave no
 * "__sentinel" or "__old" files behind, log both swaps with no error, and then start the launcher,
 * which writes its own record.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace SuiteTests
{
    public class SentinelTests
    {
        [Fact]
        public void SentinelCopiesEachNewFileOverItsTargetAndLogs()
        {
            using (var game = new TempGame())
            {
                string dir = game.Bin32;
                Directory.CreateDirectory(Path.Combine(dir, "PatcherLogs"));
                File.WriteAllText(Path.Combine(dir, "a.dll"), "old a");
                File.WriteAllText(Path.Combine(dir, "a.dll__sentinel"), "new a");
                File.WriteAllText(Path.Combine(dir, "b.exe"), "old b");
                File.SetAttributes(Path.Combine(dir, "b.exe"), FileAttributes.ReadOnly);
                File.WriteAllText(Path.Combine(dir, "b.exe__sentinel"), "new b");
                // The game's launcher: the client stand-in under the name Sentinel.cs gives it, as stubs/start lays it out.
                string source = File.ReadAllText(Path.Combine(TestSupport.OutDir, "..", "..", "..", "..", "..", "BootstrapSentinel", "Sentinel.cs"));
                // The launcher's name is taken from the launchTarget line in Sentinel.cs, after
                // its last escaped backslash, and the client is copied into Bin32 under that name.
                string launcher = Regex.Match(source, @"launchTarget = .*""\\\\([^""]*)""").Groups[1].Value;
                File.Copy(Path.Combine(TestSupport.OutDir, "JALTEVOClient.exe"), Path.Combine(dir, launcher));

                TestSupport.RunExe(Path.Combine(TestSupport.OutDir, "BootstrapSentinel.exe"), dir);

                Assert.Equal("new a", File.ReadAllText(Path.Combine(dir, "a.dll")));
                Assert.Equal("new b", File.ReadAllText(Path.Combine(dir, "b.exe")));
                Assert.Empty(Directory.GetFiles(dir, "*__sentinel"));
                Assert.Empty(Directory.GetFiles(dir, "*__old"));
                string log = File.ReadAllText(Path.Combine(dir, "PatcherLogs", "bootstrap_patcher_log.txt"));
                Assert.Contains("Starting sentinel, found 2 files to swap.", log);
                Assert.Contains("Swapping " + dir, log);
                Assert.DoesNotContain("Error", log);
                string record = Path.Combine(dir, Path.GetFileNameWithoutExtension(launcher) + ".log");
                // The launched client runs on its own, so its record is polled for up to 10 s.
                for (int i = 0; i < 100 && !File.Exists(record); i++) Thread.Sleep(100);
                Assert.Contains("started with [] in " + dir, File.ReadAllText(record));
            }
        }
    }
}
