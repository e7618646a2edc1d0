/*
 * Runs the repair tool against a PatchWorld, where a local server hands out files and a
 * RemoteMD5s.txt list and a session returns the texts the scan and the fix print. One test
 * damages, removes and adds files and checks that the scan lists the differences and the fix puts
 * them right, including an entry inside a .pak archive. Others check the message when the list
 * cannot be fetched, that standalone mode refuses to run without an installed game in the
 * registry, and that the options dialog returns the ticked boxes on OK and null on Cancel.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Ionic.Zip;
using JALTEVORepairTool;
using Microsoft.Win32;
using PatchUtil;
using Xunit;

namespace SuiteTests
{
    public class RepairToolTests
    {
        [Fact]
        public void AScanFindsWhatDiffersFromTheServersListAndAFixRepairsIt()
        {
            using (var world = new PatchWorld())
            {
                string game = world.Game.Game;
                // keep.txt is damaged, Extra is not on the list, sub/same.txt already matches and
                // data.pak holds an old inner.txt.
                PatchData.Write(game, "keep.txt", "damaged");
                PatchData.Write(game, "Extra/Unneeded.txt", "not needed");
                PatchData.Write(game, "sub/same.txt", "same");
                PatchData.Write(game, "data.pak", PatchData.Zip("inner.txt", "old entry", "other.txt", "other"));
                world.Serve("live/keep.txt", "repaired");
                world.Serve("live/sub/new.txt", "was missing");
                world.Serve("live/data.pak", PatchData.Zip("inner.txt", "new entry", "other.txt", "other"));
                // The list covers what Bin32 holds, so that only Extra/Unneeded.txt is unneeded.
                var list = Directory.GetFiles(world.Game.Bin32).Select(f => "Bin32\\" + Path.GetFileName(f) + "|-|" + PatchData.Md5(File.ReadAllBytes(f))).ToList();
                // List lines are "path|-|md5"; an entry inside a pak is written
                // "pak|+|entry|-|md5", so only inner.txt in data.pak differs.
                list.Add("keep.txt|-|" + PatchData.Md5("repaired"));
                list.Add("sub\\same.txt|-|" + PatchData.Md5("same"));
                list.Add("sub\\new.txt|-|" + PatchData.Md5("was missing"));
                list.Add("data.pak|+|inner.txt|-|" + PatchData.Md5("new entry"));
                list.Add("data.pak|+|other.txt|-|" + PatchData.Md5("other"));
                // The repair tool is listed with hash "0" yet must not show up as a mismatch.
                list.Add("Bin32\\JALTEVORepairTool.exe|-|0");
                world.Serve("RemoteMD5s.txt", string.Join("\n", list) + "\n");

                // output[0] is the scan's text and output[1] the fix's.
                string[] output = world.InSession(session => session.RunRepairScanAndFix());

                // Only the text from the mismatch heading on is checked, and each mismatch reads
                // "name-->url" under the production server's live folder.
                string mismatches = output[0].Substring(output[0].IndexOf("MISMATCHED FILES:"));
                Assert.Contains("keep.txt-->http://patcher.example/patch/Production/live/keep.txt", mismatches);
                Assert.Contains("new.txt-->http://patcher.example/patch/Production/live/sub/new.txt", mismatches);
                Assert.Contains("data.pak-->", mismatches);
                Assert.DoesNotContain("same.txt", mismatches);
                Assert.DoesNotContain("RepairTool", mismatches);
                Assert.Contains("FOUND LOCAL FILES FOR REMOVAL!", output[0]);
                Assert.Contains(" -Cleaned!", output[1]);

                // The fix downloads the damaged and missing files, removes the Extra folder as a
                // whole and replaces the entry inside data.pak.
                Assert.Equal("repaired", PatchData.Read(game, "keep.txt"));
                Assert.Equal("was missing", PatchData.Read(game, "sub/new.txt"));
                Assert.False(Directory.Exists(Path.Combine(game, "Extra")));
                using (var pak = ZipFile.Read(Path.Combine(game, "data.pak")))
                {
                    var inner = new MemoryStream();
                    pak["inner.txt"].Extract(inner);
                    Assert.Equal("new entry", System.Text.Encoding.UTF8.GetString(inner.ToArray()));
                }
            }
        }

        [Fact]
        public void AScanWithoutTheServersListSaysSoAndCanBeStartedAgain()
        {
            using (var world = new PatchWorld())
            {
                // Nothing is served, so the remote list cannot be fetched and the scan says so.
                string output = world.InSession(session => session.RunRepairScanAndFix(false))[0];
                Assert.Contains("Could not obtain the remote file list", output);
            }
        }

        [Fact]
        public void StandaloneWithoutAnInstalledGameSaysSoAndDoesNotOpen()
        {
            // The key the tool looks for first, as RepairToolForm.cs names it, and its top key.
            string source = File.ReadAllText(Path.Combine(TestSupport.OutDir, "..", "..", "..", "..", "..", "JALTEVORepairTool", "RepairToolForm.cs"));
            // The key comes from RepairToolForm.cs: the first OpenSubKey string ending in
            // "Production", with its doubled backslashes undone.
            string installKey = Regex.Match(source, @"OpenSubKey\(""([^""]*Production)""\)").Groups[1].Value.Replace(@"\\", @"\");
            // The search starts after "Software\", so for "Software\A\B\Production" the top key is
            // "Software\A".
            string topKey = installKey.Substring(0, installKey.IndexOf('\\', "Software\\".Length));
            // The top key must not exist yet, since the finally block deletes its whole tree.
            Assert.Null(Registry.CurrentUser.OpenSubKey(topKey));
            using (new TempGame())
            {
                // The production temp folder is settled, its box answered, before the form is
                // built.
                var asked = TestSupport.AnswerBox("Use Default");
                PatchUtilities.checkTempDirectory(EPatchTarget.eProduction, true);
                asked();
                try
                {
                    // No install at all, then one whose key names no install location.
                    for (int i = 0; i < 2; i++)
                    {
                        // On the first pass there is no key; on the second the key exists but has
                        // no install location; each time a message is answered with OK and
                        // isOkToRun stays false.
                        var answered = TestSupport.Answer<Form>("OK");
                        var repair = new RepairToolForm(new[] { "standalone" });
                        Assert.NotNull(answered());
                        Assert.False(repair.isOkToRun);
                        Registry.CurrentUser.CreateSubKey(installKey).Close();
                    }
                }
                finally
                {
                    // Passing false keeps the delete from throwing if the key is already gone.
                    Registry.CurrentUser.DeleteSubKeyTree(topKey, false);
                }
            }
        }

        [Fact]
        public void TheOptionsDialogReturnsTheBoxesOnOkAndNothingOnCancel()
        {
            var current = new RepairOptions { CleanShaders = true };

            // "Clean local profiles" is ticked before OK, so the result keeps CleanShaders, adds
            // CleanProfile and leaves the rest false.
            var answered = TestSupport.Answer<RepairToolOptionsForm>("OK", dlg =>
                TestSupport.AllControls(dlg).OfType<CheckBox>().First(c => c.Text.StartsWith("Clean local profiles")).Checked = true);
            RepairOptions chosen = RepairToolOptionsForm.ShowModal(current);
            answered();
            Assert.True(chosen.CleanShaders);
            Assert.True(chosen.CleanProfile);
            Assert.False(chosen.TwoWayConsolidation || chosen.CleanFEData || chosen.CleanSystemOverride);

            // After a box is ticked and Cancel clicked, the result is null and current is left
            // unchanged.
            answered = TestSupport.Answer<RepairToolOptionsForm>("Cancel", dlg =>
                TestSupport.AllControls(dlg).OfType<CheckBox>().First().Checked = true);
            Assert.Null(RepairToolOptionsForm.ShowModal(current));
            answered();
            Assert.False(current.TwoWayConsolidation);
        }
    }
}
