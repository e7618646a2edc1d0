using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using PatchUtil;

namespace SuiteTests
{
    /// <summary>
    /// Drives one PatchBot session the way the patcher windows do, inside its own AppDomain
    /// (PatchBot and Downloader keep their state in statics).
    /// </summary>
    public class PatchSession : MarshalByRefObject
    {
        private readonly List<string> m_events = new List<string>();

        public static T Create<T>(out AppDomain a_domain) where T : MarshalByRefObject
        {
            a_domain = AppDomain.CreateDomain("session" + Guid.NewGuid().ToString("N"), null,
                new AppDomainSetup { ApplicationBase = TestSupport.OutDir });
            return (T)a_domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
        }

        /// <summary>
        /// Points this domain's web requests at the stand-in server and makes the temp folder
        /// Root\JALTEVOUpdate, as the user's first answer would.
        /// </summary>
        public void Prepare(string a_bin32, int a_port)
        {
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + a_port);
            Directory.SetCurrentDirectory(a_bin32);
            var answered = TestSupport.AnswerBox("Use Default");
            PatchUtilities.checkTempDirectory(PatchUtilities.getPatchTargetFromFile(a_bin32), true);
            answered();
        }

        /// <summary>
        /// Runs initiatePatchProcess on a worker and answers each box in turn; a_failFile, when set,
        /// is deleted as the swap starts, so that swapping it fails. Returns what the delegates saw.
        /// </summary>
        public string[] Run(EPatchType a_type, string[] a_boxAnswers, string a_failFile = null)
        {
            var answerer = new Thread(() =>
            {
                foreach (string answer in a_boxAnswers)
                {
                    string text = TestSupport.AnswerBox(answer, 120000)();
                    lock (m_events) m_events.Add("box: " + text);
                }
            }) { IsBackground = true };
            answerer.Start();

            var bot = new PatchBot.PatchBot(a_type, PatchUtilities.getPatchTargetFromFile(Directory.GetCurrentDirectory()));
            PatchBot.PatchBot.bMainWindowOpen = true;
            bot.onReadyToPatch = () => PatchBot.PatchBot.startPatching();
            bot.onNotifyPatchComplete = message => add("complete: " + message);
            bot.onQuitRequired = () => add("quit");
            bot.patchProcessComplete = () => add("process complete");
            bot.onStatusChanged = (type, status, message) =>
            {
                if (message == "Finalizing Patch" && a_failFile != null && File.Exists(a_failFile))
                {
                    File.Delete(a_failFile);
                }
            };
            var worker = new Thread(bot.initiatePatchProcess);
            worker.Start();
            if (!worker.Join(180000))
            {
                add("timed out");
            }
            answerer.Join(5000);
            lock (m_events) return m_events.ToArray();
        }

        /// <summary>Shows the bootstrap patcher as Program does; true once its window has closed.</summary>
        public bool RunBootstrapPatcherForm()
        {
            bool closed = false;
            var ui = new Thread(() =>
            {
                var form = new BootstrapPatcher.BootstrapPatcherForm();
                if (form.ReadyToRun())
                {
                    System.Windows.Forms.Application.Run(form);
                    closed = true;
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            return ui.Join(120000) && closed;
        }

        /// <summary>
        /// Shows the game patcher as Program does, accepts the terms once they are scrolled to
        /// their end, and closes the window once Play is enabled; true if it was.
        /// </summary>
        public bool RunGamePatcherFormAcceptingTerms()
        {
            bool playEnabled = false;
            System.Windows.Forms.Form form = null;
            var ui = new Thread(() =>
            {
                form = new Patcher.GamePatcherForm(false, false);
                if (form is Patcher.GamePatcherForm patcher && patcher.IsOkToStart())
                {
                    System.Windows.Forms.Application.Run(form);
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            var until = DateTime.Now.AddSeconds(120);
            while (ui.IsAlive && DateTime.Now < until)
            {
                Thread.Sleep(200);
                var tos = System.Windows.Forms.Application.OpenForms.OfType<PatchUtil.TOSForm>().FirstOrDefault();
                if (tos != null)
                {
                    tos.Invoke((System.Windows.Forms.MethodInvoker)delegate
                    {
                        var text = TestSupport.AllControls(tos).OfType<System.Windows.Forms.RichTextBox>().First();
                        text.SelectionStart = text.TextLength;
                        text.ScrollToCaret();
                        System.Windows.Forms.Application.DoEvents();
                        TestSupport.AllControls(tos).OfType<System.Windows.Forms.Button>().First(b => b.Text == "Accept").PerformClick();
                    });
                }
                if (form != null && form.IsHandleCreated)
                {
                    form.Invoke((System.Windows.Forms.MethodInvoker)delegate
                    {
                        playEnabled = TestSupport.AllControls(form).OfType<Patcher.CustomButton>().Single().Enabled;
                        if (playEnabled)
                        {
                            form.Close();
                        }
                    });
                }
            }
            return ui.Join(10000) && playEnabled;
        }

        /// <summary>
        /// Starts the repair tool as its Program does, turns on two-way consolidation in its
        /// Options, scans, fixes (unless a_fix is false: then it waits for START SCAN to be enabled
        /// again), and returns what its text box showed after each step.
        /// </summary>
        public string[] RunRepairScanAndFix(bool a_fix = true)
        {
            System.Windows.Forms.Form form = null;
            var ui = new Thread(() =>
            {
                var repair = new JALTEVORepairTool.RepairToolForm(new string[0]);
                form = repair;
                if (repair.isOkToRun)
                {
                    System.Windows.Forms.Application.Run(repair);
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Func<Func<System.Windows.Forms.Control, bool>, System.Windows.Forms.Control> find = match =>
            {
                System.Windows.Forms.Control found = null;
                for (int i = 0; i < 600 && found == null; i++, Thread.Sleep(100))
                {
                    if (form != null && form.IsHandleCreated)
                        form.Invoke((System.Windows.Forms.MethodInvoker)delegate { found = TestSupport.AllControls(form).FirstOrDefault(c => match(c) && c.Visible && c.Enabled); });
                }
                return found;
            };
            Action<string> click = text => { var b = find(c => c is System.Windows.Forms.Button && c.Text == text); form.Invoke((System.Windows.Forms.MethodInvoker)delegate { ((System.Windows.Forms.Button)b).PerformClick(); }); };
            Func<string> output = () => { string text = null; form.Invoke((System.Windows.Forms.MethodInvoker)delegate { text = TestSupport.AllControls(form).OfType<System.Windows.Forms.TextBox>().Single().Text; }); return text; };

            var optionsSet = TestSupport.Answer<JALTEVORepairTool.RepairToolOptionsForm>("OK",
                dlg => TestSupport.AllControls(dlg).OfType<System.Windows.Forms.CheckBox>().First(c => c.Text.StartsWith("Remove local files")).Checked = true);
            click("Options");
            optionsSet();
            click("START SCAN");
            find(c => c.Text == (a_fix ? "FIX ERRORS" : "START SCAN"));
            string scanned = output();
            string fixedText = null;
            if (a_fix)
            {
                click("FIX ERRORS");
                find(c => c is System.Windows.Forms.Label && c.Text == "Done!");
                fixedText = output();
            }
            form.Invoke((System.Windows.Forms.MethodInvoker)delegate { form.Close(); });
            ui.Join(10000);
            return new[] { scanned, fixedText };
        }

        public void Launch()
        {
            PatchBot.PatchBot.launchExe();
        }

        private void add(string a_event)
        {
            lock (m_events) m_events.Add(a_event);
        }
    }
}
