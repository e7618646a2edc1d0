/*
 * Runs the patcher-type PatchBot that updates the patcher's own files and mirrors its status and
 * progress in a small fixed window. The constructor builds the bot only when a bin folder is found
 * from the working folder, and ReadyToRun reports the case where it is not. Showing the form
 * starts the logo fade and queues the bot's initiatePatchProcess on the thread pool. The bot's
 * callbacks arrive from its own thread and reach the controls through onUiThread. The window
 * closes once patching is complete or the bot asks to quit, and closing it mid-patch stops the
 * bot.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using PatchUtil;

namespace BootstrapPatcher
{
    /// <summary>
    /// Updates the patcher's own files: runs a PatchBot for EPatchType.ePatcher and shows its
    /// progress; closes when it is done or has to quit.
    /// </summary>
    public class BootstrapPatcherForm : Form
    {
        /// <summary>
        /// Stays null when no bin folder is found, and the Shown handler dereferences it, so
        /// ReadyToRun must be checked before the form is run.
        /// </summary>
        private PatchBot.PatchBot m_patchBot;
        private BlendPanel blendPanelLogo;
        private Label labelStatus;
        private Label labelMessage;
        private ProgressBar progressBarMain;

        public BootstrapPatcherForm()
        {
            InitializeComponent();

            // PatchBot opens its log in the working folder, which throws UnauthorizedAccessException
            // where the user may not write; Program restarts elevated then.
            string workingDir = Directory.GetCurrentDirectory();
            if (PatchUtilities.getBinDir(workingDir) != null)
            {
                m_patchBot = new PatchBot.PatchBot(EPatchType.ePatcher, PatchUtilities.getPatchTargetFromFile(workingDir));
                // Ready-to-patch goes straight to the static startPatching, so the patcher update
                // begins without asking the user anything.
                m_patchBot.onReadyToPatch = new PatchBot.PatchBot.OnReadyToPatch(PatchBot.PatchBot.startPatching);
                m_patchBot.onStatusChanged = new PatchBot.PatchBot.OnStatusChanged(onStatusChanged);
                m_patchBot.onProgressChanged = new PatchBot.PatchBot.OnProgressChanged(onProgressChanged);
                m_patchBot.onNotifyPatchComplete = new PatchBot.PatchBot.OnNotifyPatchComplete(onNotifyPatchComplete);
                // Both the normal end of the process and a required quit close the window.
                m_patchBot.patchProcessComplete = new PatchBot.PatchBot.PatchProcessComplete(closeWindow);
                m_patchBot.onQuitRequired = new PatchBot.PatchBot.OnQuitRequired(closeWindow);
            }
        }

        public bool ReadyToRun()
        {
            if (m_patchBot == null)
            {
                CustomTextBox.ShowBox("Error", "The bootstrap patcher must be run from the game's Bin32 folder.", "Ok");
                return false;
            }
            return true;
        }

        private void InitializeComponent()
        {
            this.blendPanelLogo = new BlendPanel();
            this.labelStatus = new Label();
            this.labelMessage = new Label();
            this.progressBarMain = new ProgressBar();
            this.SuspendLayout();
            // 
            // blendPanelLogo
            // 
            this.blendPanelLogo.BackColor = Color.FromArgb(41, 47, 52);
            this.blendPanelLogo.BorderWidth = 0;
            this.blendPanelLogo.Image1 = new Bitmap(1, 1);
            this.blendPanelLogo.Image2 = PatchUtil.Properties.Resources.Omicron;
            this.blendPanelLogo.Location = new Point(110, 12);
            this.blendPanelLogo.Size = new Size(120, 120);
            this.blendPanelLogo.TransitionStyle = TransitionStyle.Fade;
            // 
            // labelStatus
            // 
            this.labelStatus.Location = new Point(12, 142);
            this.labelStatus.Size = new Size(316, 18);
            this.labelStatus.Text = "Checking for patcher updates...";
            // 
            // progressBarMain
            // 
            this.progressBarMain.Location = new Point(12, 164);
            this.progressBarMain.Size = new Size(316, 16);
            // 
            // labelMessage
            // 
            this.labelMessage.Location = new Point(12, 186);
            this.labelMessage.Size = new Size(316, 18);
            // 
            // BootstrapPatcherForm
            // 
            this.BackColor = Color.FromArgb(41, 47, 52);
            this.ForeColor = Color.Gainsboro;
            this.ClientSize = new Size(340, 214);
            this.Controls.Add(this.blendPanelLogo);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.progressBarMain);
            this.Controls.Add(this.labelMessage);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "JALTEVO Bootstrap Patcher";
            this.Shown += new EventHandler(this.BootstrapPatcherForm_Shown);
            this.FormClosing += new FormClosingEventHandler(this.BootstrapPatcherForm_FormClosing);
            this.ResumeLayout(false);
        }

        private void BootstrapPatcherForm_Shown(object sender, EventArgs e)
        {
            blendPanelLogo.startBlend();
            // Runs the patch process on a pool thread so the form keeps pumping messages; the
            // WaitCallback receives a null state.
            ThreadPool.QueueUserWorkItem(new WaitCallback(m_patchBot.initiatePatchProcess));
        }

        private void BootstrapPatcherForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The static flag covers both the user closing the window and closeWindow, and the bot
            // is stopped only while it is still patching.
            if (PatchBot.PatchBot.m_bIsPatching)
            {
                PatchBot.PatchBot.stopPatchBot();
            }
        }

        // PatchBot calls these from its own thread.
        private void onUiThread(MethodInvoker a_action)
        {
            if (InvokeRequired)
            {
                // BeginInvoke queues the update and returns, so the worker thread is not held up
                // waiting for the UI.
                BeginInvoke(a_action);
            }
            else
            {
                a_action();
            }
        }

        private void onStatusChanged(EStatusType a_statusType, EStatus a_status, string a_message)
        {
            if (a_message != "")
            {
                onUiThread(delegate { labelStatus.Text = a_message; });
            }
        }

        private void onProgressChanged(EProgressType a_progType, float a_progressPct)
        {
            // The sub progress is ignored because this window has only the main bar.
            if (a_progType == EProgressType.eProgressMain)
            {
                // Clamps to the bar's 0 to 100 range and then truncates: 104.7 gives 100, -3 gives
                // 0 and 42.9 gives 42.
                onUiThread(delegate { progressBarMain.Value = (int)Math.Max(0, Math.Min(100, a_progressPct)); });
            }
        }

        private void onNotifyPatchComplete(string a_message)
        {
            onUiThread(delegate { labelMessage.Text = a_message; });
        }

        private void closeWindow()
        {
            onUiThread(delegate { Close(); });
        }
    }
}
