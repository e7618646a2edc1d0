/*
 * Drives the frontend patch for the game and lets the user play once it finishes. The constructor
 * finds the bin folder from the working folder, reads the patch target, prepares the temp folder
 * and wires a frontend PatchBot to its callbacks; without a bin folder the bot stays null and
 * IsOkToStart reports it. Showing the form sets the bot's static main-window flag, loads the news
 * and queues initiatePatchProcess on the thread pool. The bot then asks for the terms through
 * onReadyToPatch, reports status and progress to the two bars, and finally enables Play and
 * Options. The borderless window is shaped by a mask region and dragged through the mouse
 * handlers.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using PatchUtil;
using Patcher.Properties;

namespace Patcher
{
    /// <summary>
    /// The game patcher's main window: news, the terms, patching progress, Play and Options.
    /// PatchBot calls its delegates from its own thread; they reach the controls through BeginInvoke.
    /// </summary>
    public class GamePatcherForm : Form
    {
        private PatchBot.PatchBot m_patchBot;
        private EPatchTarget m_patchTarget;
        private string m_bin32Dir;
        private bool m_bResetTempFolder;
        private bool m_bFaultyPatchNo;

        //for dragging the borderless window around
        private bool m_bMoving = false;
        /// <summary>
        /// Where the cursor was inside the form at mouse down, so that dragging keeps that point
        /// under the cursor.
        /// </summary>
        private Point m_moveOffset;

        private RSSPanel rssPanel;
        private ProgressBarEx progressBarMain;
        private ProgressBarEx progressBarSub;
        private CustomButton buttonPlay;
        private Button buttonOptions;
        private Button buttonClose;
        private Button buttonMinimize;

        public GamePatcherForm(bool a_bResetTempFolder, bool a_bFaultyPatchNo)
        {
            InitializeComponent();
            m_bResetTempFolder = a_bResetTempFolder;
            m_bFaultyPatchNo = a_bFaultyPatchNo;

            DirectoryInfo binDir = PatchUtilities.getBinDir(Directory.GetCurrentDirectory());
            if (binDir == null)
            {
                // Returns before m_patchBot is set, so IsOkToStart must be checked before the form
                // is shown, because the Shown handler uses the bot.
                return;
            }
            m_bin32Dir = binDir.FullName;
            m_patchTarget = PatchUtilities.getPatchTargetFromFile(m_bin32Dir);
            // The temp folder is prepared for this target before the bot exists, and it is reset
            // when the caller asked for that.
            PatchUtilities.checkTempDirectory(m_patchTarget, m_bResetTempFolder);

            m_patchBot = new PatchBot.PatchBot(EPatchType.eFrontend, m_patchTarget);
            m_patchBot.onReadyToPatch = new PatchBot.PatchBot.OnReadyToPatch(onReadyToPatch);
            m_patchBot.onStatusChanged = new PatchBot.PatchBot.OnStatusChanged(onStatusChanged);
            m_patchBot.onProgressChanged = new PatchBot.PatchBot.OnProgressChanged(onProgressChanged);
            m_patchBot.onDownloadProgressChanged_Full = new PatchBot.PatchBot.OnDownloadProgressChanged_Full(onDownloadProgressChanged_Full);
            m_patchBot.onNotifyPatchComplete = new PatchBot.PatchBot.OnNotifyPatchComplete(onNotifyPatchComplete);
            m_patchBot.patchProcessComplete = new PatchBot.PatchBot.PatchProcessComplete(onPatchProcessComplete);
            m_patchBot.onQuitRequired = new PatchBot.PatchBot.OnQuitRequired(onQuitRequired);
        }

        public bool IsOkToStart()
        {
            if (m_patchBot == null)
            {
                CustomTextBox.ShowBox("Error", "The patcher must be run from the game's Bin32 folder.", "Ok");
                return false;
            }
            return true;
        }

        private void InitializeComponent()
        {
            this.rssPanel = new RSSPanel();
            this.progressBarMain = new ProgressBarEx();
            this.progressBarSub = new ProgressBarEx();
            this.buttonPlay = new CustomButton();
            this.buttonOptions = new Button();
            this.buttonClose = new Button();
            this.buttonMinimize = new Button();
            this.SuspendLayout();
            // 
            // rssPanel
            // 
            this.rssPanel.Location = new Point(20, 40);
            this.rssPanel.PrimaryColor = Color.FromArgb(23, 88, 142);
            this.rssPanel.SecondaryColor = Color.FromArgb(35, 150, 241);
            this.rssPanel.RssURL = "http://patcher.example/news/rss.xml";
            this.rssPanel.Size = new Size(346, 356);
            // 
            // progressBarMain
            // 
            this.progressBarMain.FillImage = Resources.ProgressBarFill;
            this.progressBarMain.Location = new Point(390, 340);
            this.progressBarMain.OutlineColor = Color.FromArgb(23, 88, 142);
            this.progressBarMain.Size = new Size(390, 20);
            this.progressBarMain.TrackImage = Resources.ProgressBarTrack;
            // 
            // progressBarSub
            // 
            this.progressBarSub.FillImage = Resources.ProgressBarFill;
            this.progressBarSub.Location = new Point(390, 370);
            this.progressBarSub.OutlineColor = Color.FromArgb(23, 88, 142);
            this.progressBarSub.Size = new Size(390, 20);
            this.progressBarSub.TrackImage = Resources.ProgressBarTrack;
            // 
            // buttonPlay
            // 
            this.buttonPlay.BackgroundImage = Resources.play_button_off;
            this.buttonPlay.Enabled = false;
            this.buttonPlay.FlatStyle = FlatStyle.Flat;
            this.buttonPlay.Font = new Font("Arial", 14f, FontStyle.Bold);
            this.buttonPlay.ForeColor = Color.White;
            this.buttonPlay.Location = new Point(580, 420);
            this.buttonPlay.Size = new Size(200, 56);
            this.buttonPlay.Text = "PLAY";
            this.buttonPlay.Click += new EventHandler(this.buttonPlay_Click);
            // 
            // buttonOptions, buttonClose, buttonMinimize
            // 
            setImageButton(this.buttonOptions, Resources.button_optionsUP, Resources.button_optionsDOWN, Resources.button_optionsDISABLED);
            this.buttonOptions.Enabled = false;
            this.buttonOptions.ForeColor = Color.Gainsboro;
            this.buttonOptions.Location = new Point(20, 440);
            this.buttonOptions.Size = new Size(90, 26);
            this.buttonOptions.Text = "Options";
            this.buttonOptions.Click += new EventHandler(this.buttonOptions_Click);
            setImageButton(this.buttonClose, Resources.button_closeUP, Resources.button_closeDOWN, Resources.button_closeUP);
            this.buttonClose.Location = new Point(768, 10);
            this.buttonClose.Size = new Size(20, 20);
            this.buttonClose.Click += new EventHandler(this.buttonClose_Click);
            setImageButton(this.buttonMinimize, Resources.button_minUP, Resources.button_minDOWN, Resources.button_minUP);
            this.buttonMinimize.Location = new Point(742, 10);
            this.buttonMinimize.Size = new Size(20, 20);
            this.buttonMinimize.Click += new EventHandler(this.buttonMinimize_Click);
            // 
            // GamePatcherForm
            // 
            this.BackgroundImage = Resources.PatcherBase;
            this.ClientSize = Resources.PatcherBase.Size;
            this.Controls.Add(this.rssPanel);
            this.Controls.Add(this.progressBarMain);
            this.Controls.Add(this.progressBarSub);
            this.Controls.Add(this.buttonPlay);
            this.Controls.Add(this.buttonOptions);
            this.Controls.Add(this.buttonClose);
            this.Controls.Add(this.buttonMinimize);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Region = PatchUtilities.getRegionFast(Resources.TransparencyMask, Color.FromArgb(255, 0, 255), 10);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "JALTEVO Patcher";
            this.Shown += new EventHandler(this.GamePatcherForm_Shown);
            this.FormClosing += new FormClosingEventHandler(this.GamePatcherForm_FormClosing);
            this.MouseDown += new MouseEventHandler(this.GamePatcherForm_MouseDown);
            this.MouseMove += new MouseEventHandler(this.GamePatcherForm_MouseMove);
            this.MouseUp += new MouseEventHandler(this.GamePatcherForm_MouseUp);
            this.ResumeLayout(false);
        }

        /// <summary>A flat button drawn with its up, down and disabled images.</summary>
        private static void setImageButton(Button a_button, Image a_up, Image a_down, Image a_disabled)
        {
            a_button.FlatStyle = FlatStyle.Flat;
            a_button.FlatAppearance.BorderSize = 0;
            a_button.BackgroundImage = a_up;
            a_button.BackgroundImageLayout = ImageLayout.Stretch;
            a_button.MouseDown += delegate { a_button.BackgroundImage = a_down; };
            a_button.MouseUp += delegate { a_button.BackgroundImage = a_up; };
            // EnabledChanged fires only on a change, so Options, which is disabled after this
            // call, switches to its disabled image then; Close and Minimize reuse their up image
            // as the disabled one.
            a_button.EnabledChanged += delegate { a_button.BackgroundImage = a_button.Enabled ? a_up : a_disabled; };
        }

        private void GamePatcherForm_Shown(object sender, EventArgs e)
        {
            // Set before the bot starts on its pool thread, so the bot sees the flag from its
            // first step.
            PatchBot.PatchBot.bMainWindowOpen = true;
            rssPanel.loadRSS();
            ThreadPool.QueueUserWorkItem(new WaitCallback(m_patchBot.initiatePatchProcess));
        }

        private void GamePatcherForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Stops the bot and aborts any running download, but only while the static flag says
            // patching is under way.
            if (PatchBot.PatchBot.m_bIsPatching)
            {
                PatchBot.PatchBot.stopPatchBot();
                PatchBot.PatchBot.abortDownload();
            }
        }

        private void GamePatcherForm_MouseDown(object sender, MouseEventArgs e)
        {
            m_bMoving = true;
            m_moveOffset = e.Location;
        }

        private void GamePatcherForm_MouseMove(object sender, MouseEventArgs e)
        {
            if (m_bMoving)
            {
                // Mouse coordinates are client-relative, so the form moves by the cursor's shift
                // from the grab point; a grab at (50,10) and a move to (53,12) shift the window by
                // (3,2).
                Location = new Point(Location.X + e.X - m_moveOffset.X, Location.Y + e.Y - m_moveOffset.Y);
            }
        }

        private void GamePatcherForm_MouseUp(object sender, MouseEventArgs e)
        {
            m_bMoving = false;
        }

        private void buttonPlay_Click(object sender, EventArgs e)
        {
            // Play is enabled only after the patch process completes, so the game is launched on
            // patched files and the patcher then closes.
            PatchBot.PatchBot.launchExe();
            Close();
        }

        private void buttonOptions_Click(object sender, EventArgs e)
        {
            // Options only forces a reset of the temp folder for the current target.
            PatchUtilities.checkTempDirectory(m_patchTarget, true);
        }

        private void buttonClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void buttonMinimize_Click(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Minimized;
        }

        private void onUiThread(MethodInvoker a_action)
        {
            if (InvokeRequired)
            {
                // BeginInvoke lets the bot thread continue while the UI thread later runs the
                // action, including the modal terms dialog.
                BeginInvoke(a_action);
            }
            else
            {
                a_action();
            }
        }

        private void onReadyToPatch()
        {
            onUiThread(delegate
            {
                // The terms dialog is modal and runs on the UI thread; only Yes starts patching,
                // and any other answer stops the bot and closes the window.
                if (TOSForm.ShowTOS(Path.Combine(m_bin32Dir, "license.rtf")) == DialogResult.Yes)
                {
                    buttonPlay.BackgroundImage = Resources.patching_button;
                    buttonPlay.Text = "PATCHING";
                    PatchBot.PatchBot.startPatching();
                }
                else
                {
                    PatchBot.PatchBot.stopPatchBot();
                    Close();
                }
            });
        }

        private void onStatusChanged(EStatusType a_statusType, EStatus a_status, string a_message)
        {
            onUiThread(delegate
            {
                // Current-patch messages go to the right-hand text of the main bar, and every
                // other status type overwrites its left-hand text.
                if (a_statusType == EStatusType.eStatusCurPatch)
                {
                    progressBarMain.Text_Right = a_message;
                }
                else
                {
                    progressBarMain.Text_Left = a_message;
                }
                progressBarMain.Invalidate();
            });
        }

        private void onProgressChanged(EProgressType a_progType, float a_progressPct)
        {
            onUiThread(delegate
            {
                ProgressBarEx bar = a_progType == EProgressType.eProgressMain ? progressBarMain : progressBarSub;
                // Clamped to 0 to 100 and truncated, so a reported 57.8 shows as 57.
                bar.Value = (int)Math.Max(0, Math.Min(100, a_progressPct));
                bar.Invalidate();
            });
        }

        private void onDownloadProgressChanged_Full(float a_fCurrentBytes, float a_fTotalBytes, string a_sRemaining)
        {
            onUiThread(delegate
            {
                // Divides by 1048576 to give MB, with up to two decimals: 1572864 of 15728640
                // bytes shows "1.5 MB / 15 MB".
                progressBarSub.Text_Left = String.Format("{0:0.##} MB / {1:0.##} MB", a_fCurrentBytes / 1048576f, a_fTotalBytes / 1048576f);
                // An empty remaining-time string clears the right-hand text instead of showing a
                // bare " left".
                progressBarSub.Text_Right = a_sRemaining == "" ? "" : a_sRemaining + " left";
                progressBarSub.Invalidate();
            });
        }

        private void onNotifyPatchComplete(string a_message)
        {
            onUiThread(delegate
            {
                progressBarMain.Text_Left = a_message;
                // Fills the main bar whatever progress was last reported.
                progressBarMain.Value = 100;
                progressBarMain.Invalidate();
            });
        }

        private void onPatchProcessComplete()
        {
            onUiThread(delegate
            {
                buttonPlay.BackgroundImage = Resources.play_button_on;
                buttonPlay.Text = "PLAY";
                // Play and Options are enabled only here, when the whole patch process has ended.
                buttonPlay.Enabled = true;
                buttonOptions.Enabled = true;
            });
        }

        private void onQuitRequired()
        {
            onUiThread(delegate { Close(); });
        }
    }
}
