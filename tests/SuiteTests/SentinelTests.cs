using System.IO;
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

                TestSupport.RunExe(Path.Combine(TestSupport.OutDir, "BootstrapSentinel.exe"), dir);

                Assert.Equal("new a", File.ReadAllText(Path.Combine(dir, "a.dll")));
                Assert.Equal("new b", File.ReadAllText(Path.Combine(dir, "b.exe")));
                Assert.Empty(Directory.GetFiles(dir, "*__sentinel"));
                Assert.Empty(Directory.GetFiles(dir, "*__old"));
                string log = File.ReadAllText(Path.Combine(dir, "PatcherLogs", "bootstrap_patcher_log.txt"));
                Assert.Contains("Starting sentinel, found 2 files to swap.", log);
                Assert.Contains("Swapping " + dir, log);
                // The launcher the sentinel names is not in this folder, so starting it is what fails.
                Assert.Contains("Exception: ", log);
            }
        }
    }
}
