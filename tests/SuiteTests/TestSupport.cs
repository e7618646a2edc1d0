using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using PatchUtil;
using Xunit;

// The code under test keeps state in statics and in the process's current directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SuiteTests
{
    /// <summary>
    /// A temporary game folder: Root\Game\Bin32, deleted on Dispose, which also puts back the user's
    /// TEMPFOLDER values (or their absence) that the code under test sets.
    /// </summary>
    public sealed class TempGame : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "suite_" + Guid.NewGuid().ToString("N"));
        public string Game { get { return Path.Combine(Root, "Game"); } }
        public string Bin32 { get { return Path.Combine(Game, "Bin32"); } }
        private readonly string m_oldDir = Directory.GetCurrentDirectory();
        private readonly Dictionary<string, object> m_oldTempFolders = TempFolders();

        public TempGame()
        {
            Directory.CreateDirectory(Bin32);
        }

        /// <summary>Copies the named built files from the test's output folder into Bin32.</summary>
        public TempGame WithBin(params string[] a_names)
        {
            foreach (string name in a_names)
            {
                File.Copy(Path.Combine(TestSupport.OutDir, name), Path.Combine(Bin32, name), true);
            }
            return this;
        }

        /// <summary>The TEMPFOLDER values under HKCU\SOFTWARE, by key.</summary>
        private static Dictionary<string, object> TempFolders()
        {
            var found = new Dictionary<string, object>();
            var keys = new Stack<string>(new[] { "SOFTWARE" });
            while (keys.Count > 0)
            {
                string name = keys.Pop();
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(name))
                {
                    if (key == null) continue;
                    object value = key.GetValue("TEMPFOLDER");
                    if (value != null) found[name] = value;
                    foreach (string sub in key.GetSubKeyNames()) keys.Push(name + "\\" + sub);
                }
            }
            return found;
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(m_oldDir);
            foreach (var now in TempFolders())
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(now.Key, true))
                {
                    object old;
                    if (m_oldTempFolders.TryGetValue(now.Key, out old)) key.SetValue("TEMPFOLDER", old);
                    else key.DeleteValue("TEMPFOLDER");
                }
            }
            foreach (string f in Directory.GetFiles(Root, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(f, FileAttributes.Normal);
            }
            Directory.Delete(Root, true);
        }
    }

    public static class TestSupport
    {
        public static readonly string OutDir = Path.GetDirectoryName(typeof(TestSupport).Assembly.Location);

        /// <summary>
        /// Answers the next CustomTextBox that opens, from any thread, by clicking the button
        /// with the given caption; returns the box's text once answered.
        /// </summary>
        public static Func<string> AnswerBox(string a_button, int a_timeoutMs = 30000)
        {
            return Answer<CustomTextBox>(a_button, null, a_timeoutMs);
        }

        /// <summary>
        /// Waits for a form of type T to show, runs a_before on it, then clicks the button with
        /// the given caption; returns the form's label texts once answered.
        /// </summary>
        public static Func<string> Answer<T>(string a_button, Action<T> a_before = null, int a_timeoutMs = 30000) where T : Form
        {
            string seen = null;
            var thread = new Thread(() =>
            {
                var until = DateTime.Now.AddMilliseconds(a_timeoutMs);
                while (DateTime.Now < until)
                {
                    T form = null;
                    try { form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible); }
                    catch (InvalidOperationException) { }
                    if (form != null)
                    {
                        form.Invoke((MethodInvoker)delegate
                        {
                            seen = string.Join("\n", AllControls(form).OfType<Label>().Select(l => l.Text));
                            if (a_before != null) a_before(form);
                            AllControls(form).OfType<Button>().First(b => b.Text == a_button).PerformClick();
                        });
                        return;
                    }
                    Thread.Sleep(100);
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return () => { thread.Join(a_timeoutMs); return seen; };
        }

        public static IEnumerable<Control> AllControls(Control a_parent)
        {
            foreach (Control c in a_parent.Controls)
            {
                yield return c;
                foreach (Control inner in AllControls(c))
                {
                    yield return inner;
                }
            }
        }

        /// <summary>Runs a built exe under Mono in a_workDir and waits for it.</summary>
        public static void RunExe(string a_exe, string a_workDir)
        {
            var psi = new ProcessStartInfo("mono", "\"" + a_exe + "\"")
            {
                WorkingDirectory = a_workDir,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            Assert.True(Process.Start(psi).WaitForExit(60000), a_exe + " did not end");
        }
    }
}
