/*
 * Scans a game install, compares MD5 hashes of its files and of every file inside each .pak
 * archive against a list from the patch server, then downloads replacements and can also delete
 * extra files and local caches. The constructor finds the install either from the working
 * directory or, in standalone mode, from per-branch registry keys picked in the combo box. Start
 * Scan clears the shared static lists and runs getRemoteHashList, generateHashes and compareHashes
 * in that order on a worker thread. compareHashes fills m_mismatches and m_localFilesForRemoval,
 * which the Fix click's worker, fixMismatches, uses and then clears. Worker code reaches controls
 * only through setters that re-post themselves to the UI thread with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Threading;
using System.Diagnostics;
using System.Drawing;

using PatchUtil;

namespace JALTEVORepairTool
{
    public partial class RepairToolForm : Form
    {

        #region variables

        /// <summary>
        /// Static so isWithinGameDir and the worker methods share it; it is replaced as a whole
        /// when the options dialog returns a non-null result.
        /// </summary>
        private static RepairOptions m_options = new RepairOptions();

        //game paths
        private static String m_rootGameDir;
        /// <summary>
        /// Set by determineThisVersion from the working directory or by switchTarget from the
        /// registry; the server file, the temp folder and m_rootGameDir all derive from it.
        /// </summary>
        private static String m_bin32Dir;  //assigned on give game root
        /// <summary>
        /// Per-target scratch folder from PatchUtilities.checkTempDirectory; generateHashes
        /// extracts each pak into its pakHash subfolder.
        /// </summary>
        private String m_tempDir;
        /// <summary>
        /// Download root for replacement files: the server named in bin32's server file plus
        /// "live/". Each fileUrl is this plus the relative path with forward slashes.
        /// </summary>
        private String m_baseUrl;

        //hash based comparisons
        private static List<String> m_hashMisses = new List<String>();
        /// <summary>
        /// Server list lines, matched as whole lowercased strings against m_localHashList, so they
        /// must use the same "name|-|md5" and "pak|+|member|-|md5" form that generateHashes builds.
        /// </summary>
        private static List<String> m_remoteHashList = new List<String>();
        /// <summary>
        /// Entries built by generateHashes, every one lowercased, and sorted once the scan ends.
        /// </summary>
        private static List<String> m_localHashList = new List<String>();
        /// <summary>
        /// Full paths that fixMismatches deletes when TwoWayConsolidation is on.
        /// </summary>
        private static List<String> m_localFilesForRemoval = new List<String>();
        /// <summary>
        /// Lets deletion paths keep their on-disk casing while every comparison uses the lowercase
        /// key.
        /// </summary>
        private static Dictionary<String, String> m_localNamesOnDisk = new Dictionary<String, String>();  //lower-cased name -> as found
        /// <summary>
        /// Relative paths, with disk casing, of paks that failed to open, extract or hash;
        /// compareHashes turns each into a download or a removal.
        /// </summary>
        private static List<String> m_corruptedFileList = new List<String>();
        /// <summary>
        /// Download jobs as a full local path plus URL, filled by compareHashes and cleared at the
        /// end of fixMismatches.
        /// </summary>
        private static List<MismatchPair> m_mismatches = new List<MismatchPair>();
        /// <summary>
        /// Raw text of the downloaded list, used only as the source for the split into
        /// m_remoteHashList.
        /// </summary>
        private static string m_remoteList = "";

        //threading stuff
        const int k_threadStackSize = 5242880;  //5mb
        /// <summary>
        /// Most recent scan or fix thread, kept so OnFormClosing can wait on it; Join on a thread
        /// that has already finished returns at once.
        /// </summary>
        private Thread m_workThread = null;
        /// <summary>
        /// Set only by OnFormClosing; the scan worker polls it between stages and before each file
        /// while hashing.
        /// </summary>
        private static bool m_bQuitRequested = false;

        //misc
        private EPatchTarget m_patchTarget = EPatchTarget.eInvalidTarget;
        /// <summary>
        /// Compared in switchTarget so that selecting the same target again does nothing.
        /// </summary>
        private EPatchTarget m_currentTarget = EPatchTarget.eInvalidTarget;
        
        //for dragging the startup form around
        public bool m_bMoving = false;
        public Point m_moveOffset;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Becomes true once a game folder and patch target are resolved; a failed
        /// determineThisVersion leaves it false.
        /// </summary>
        public bool isOkToRun = false;

        #endregion

        /// <summary>
        /// Any argument containing "standalone", for example "-standalone", selects registry-based
        /// discovery; otherwise the working directory must be a bin32 folder. When
        /// determineThisVersion fails, the constructor returns before the title is set, so the
        /// designer's title stays.
        /// </summary>
        public RepairToolForm(String[] a_args)
        {
            InitializeComponent();

            //determine if we are standalone or not
            bool bStandalone = false;
            foreach (String arg in a_args)
            {
                if (arg.Contains("standalone"))
                {
                    bStandalone = true;
                    break;
                }
            }

            if (bStandalone == true)
            {
                // This fills the combo box and sets SelectedIndex to 0, which raises
                // SelectedIndexChanged (wired in InitializeComponent) and so runs switchTarget,
                // the step that actually sets the paths.
                determineInstalledVersions();
            }
            else
            {
                bool bOK = determineThisVersion();
                if (bOK == false)
                    return;
            }

            //set window title
            Assembly assembly = Assembly.GetExecutingAssembly();
            // The version comes from the file version resource of the running assembly.
            FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
            String ver = myFileVersionInfo.FileVersion;
            this.Text = "JALTEVO Repair Tool v" + ver;

        }

        //find the game version based on a few factors
        private bool determineThisVersion()
        {
            //determine 
            //  bin32 dir based on current working dir
            //  root dir based on bin32 dir
            m_bin32Dir = Directory.GetCurrentDirectory();
            // The test ignores case through ToLower; for example "C:\Games\X\Bin32" passes.
            if (!m_bin32Dir.ToLower().EndsWith("bin32"))
                return false;
                

            // GetFullPath collapses the "\..\" part, so "C:\Games\X\Bin32" yields "C:\Games\X\"
            // with a trailing separator, which generateHashes relies on when it strips the root
            // from each path.
            m_rootGameDir = Path.GetFullPath(m_bin32Dir + "\\..\\");

            //get our patch target (or determine it if missing)
            try
            {
                String realPatchDll = "PatchTarget.dll";
                String patchTargetPath = Path.Combine(m_bin32Dir, realPatchDll);
                if (File.Exists(patchTargetPath))
                {
                    // The DLL is read into memory and loaded from its bytes, and its static
                    // parameterless PatchTarget.Target.getTargetEnum is called by reflection.
                    // GetType with true throws when the type is absent, and the catch below
                    // reports that and any other failure as fatal.
                    Assembly patchAssembly = Assembly.Load(File.ReadAllBytes(patchTargetPath));
                    Type targetType = patchAssembly.GetType("PatchTarget.Target", true);
                    MethodInfo getTargetEnum = targetType.GetMethod("getTargetEnum");
                    m_patchTarget = (EPatchTarget)getTargetEnum.Invoke(null, null);
                    
                }
                else
                {
                    //assume it's production -- this dll was added way back in 5.4.1 i believe
                    m_patchTarget = EPatchTarget.eProduction;
                }
            }
            catch (Exception exce)
            {
                System.Windows.Forms.MessageBox.Show("Fatal error!" + Environment.NewLine + Environment.NewLine + exce.Message);
                return false;
            }

            

            // The temp folder depends on the patch target, so it can only be computed after the
            // target is known.
            m_tempDir = PatchUtilities.checkTempDirectory(m_patchTarget, false);
            m_baseUrl = PatchUtilities.getPatchServerFromFile(m_bin32Dir) + "live/";
            isOkToRun = true;
            // A launch from bin32 already fixes the target, so the selector is hidden.
            comboBox_PatchTarget.Visible = false;

            //UPDATE info label
            appendOutput("This tool will scan your game folder and verify the integrity of all essential files.  It will then attempt to repair any errors or inconsistencies discovered during the scan."
                + Environment.NewLine + Environment.NewLine 
                + "BE AWARE, SOME REPAIR OPTIONS WILL RESET THE GAME'S SETTINGS TO DEFAULT." + Environment.NewLine + Environment.NewLine
                + "Before starting the scan, please ensure there are no running instances of the JALTEVO patcher or game client."
                + Environment.NewLine + Environment.NewLine + "Using base folder " + m_rootGameDir);

            return true;
        }

        //if the tool is run from the root folder, we have to determine which versions of the game are actually installed
        //and load a handful of variables equivalent to running this from within the bin32 folder
        private void determineInstalledVersions()
        {
            // A branch counts as installed when its key exists under HKEY_CURRENT_USER; no values
            // are read here.
            bool bIsProdInstalled = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\ZenteTra\\Mechwarrior Online\\Production") != null;
            bool bIsPubInstalled = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\ZenteTra\\Mechwarrior Online\\PublicTest") != null;
            bool bIsStableInstalled = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\ZenteTra\\Mechwarrior Online\\Stable") != null;
            bool bIsStageInstalled = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\ZenteTra\\Mechwarrior Online\\Stage") != null;

            // Items are added in a fixed order, so index 0 is the first installed of Production,
            // Public Test, Stable and Stage.
            if (bIsProdInstalled)
            {
                comboBox_PatchTarget.Items.Add("Production (Live)");
            }
            if (bIsPubInstalled)
            {
                comboBox_PatchTarget.Items.Add("Public Test");
            }
            if (bIsStableInstalled)
            {
                comboBox_PatchTarget.Items.Add("Stable");
            }
            if (bIsStageInstalled)
            {
                comboBox_PatchTarget.Items.Add("Stage");
            }

            if (comboBox_PatchTarget.Items.Count > 0)
            {
                // Changing the index from -1 raises SelectedIndexChanged, which calls switchTarget
                // for this item.
                comboBox_PatchTarget.SelectedIndex = 0;
            }
            else
            {
                // With no key found nothing is selected, so the paths stay unset and isOkToRun
                // stays false.
                MessageBox.Show("Game was not found where it was expected to be.  It may have been moved or deleted.");
            }

            //if only production is installed, hide selector
            if (bIsProdInstalled == true
                && bIsPubInstalled == false
                && bIsStableInstalled == false
                && bIsStageInstalled == false)
            {
                // With only Production there is nothing to choose, but it was still selected
                // above, so its paths are loaded.
                comboBox_PatchTarget.Visible = false;
            }
        }

        //this is for switching the client in standalone mode
        //discover the registry setting
        //check to make sure the bin32 folder is present
        private void switchTarget(EPatchTarget target)
        {
            if (target == m_currentTarget)
                return;

            //determine reg key
            String regKey = "";

            //clear the box
            textBox1.Clear();

            // Each supported target maps to its Install key; any other value throws.
            switch (target)
            {
                case EPatchTarget.eStable:
                    regKey = "Software\\ZenteTra\\MechWarrior Online\\Stable\\Install";
                    break;

                case EPatchTarget.eLiveStage:
                    regKey = "Software\\ZenteTra\\MechWarrior Online\\Stage\\Install";
                    break;

                case EPatchTarget.ePublicTest:
                    regKey = "Software\\ZenteTra\\MechWarrior Online\\PublicTest\\Install";
                    break;

                case EPatchTarget.eProduction:
                    regKey = "Software\\ZenteTra\\MechWarrior Online\\Production\\Install";
                    break;

                default:
                    throw new Exception("Unsupported patch target!");
            }

            //Get install directory from the registry
            Microsoft.Win32.RegistryKey reg = Microsoft.Win32.Registry.CurrentUser;
            // OpenSubKey returns null for a missing key; a missing key and a missing
            // INSTALL_LOCATION value both count as a registry error.
            Microsoft.Win32.RegistryKey regPath = reg.OpenSubKey(regKey);
            bool bRegErr = false;
            if (regPath == null)
            {
                bRegErr = true;
            }
            else if (regPath.GetValue("INSTALL_LOCATION") == null)
            {
                bRegErr = true;
            }

            //Game registry key was found or something went wrong either with the OpenSubKey or the GetValue calls
            String root = "";
            if (!bRegErr)
            {
                root = (string)regPath.GetValue("INSTALL_LOCATION");
                // The value is joined directly with "Bin32", so INSTALL_LOCATION is expected to
                // end in a separator; for example "D:\Game\" gives "D:\Game\Bin32".
                m_bin32Dir = root + "Bin32";
            }
            // The key is closed whether or not the value was found.
            if (regPath != null)
            {
                regPath.Close();
            }

            bool bOutExceptions = bRegErr;
            // With a registry error bOutExceptions is already true, so the game is reported
            // missing anyway. The nested fallback folder only rescues a registry path whose Bin32
            // folder does not exist.
            if (bRegErr == true || m_bin32Dir.ToLower().EndsWith("bin32") == false
                || Directory.Exists(m_bin32Dir) == false)
            {
                m_bin32Dir = root + "\\MechWarrior Online\\Bin32";
                if(Directory.Exists(m_bin32Dir) == false)
                    bOutExceptions = true;
            }


            // Report if game wasn't found
            if (bOutExceptions)
            {
                // Closing here ends the form and skips the rest of the setup.
                MessageBox.Show("Game was not found where it was expected to be.  It may have been moved or deleted.");
                isOkToRun = false;
                Close();
                return;
            }

            // Same derivation as in determineThisVersion: the parent of bin32, ending in a
            // separator.
            m_rootGameDir = Path.GetFullPath(m_bin32Dir + "\\..\\");

            //get our patch target (or determine it if missing)
            try
            {
                String realPatchDll = "PatchTarget.dll";
                String patchTargetPath = Path.Combine(m_bin32Dir, realPatchDll);
                if (File.Exists(patchTargetPath))
                {
                    Assembly patchAssembly = Assembly.Load(File.ReadAllBytes(patchTargetPath));
                    Type targetType = patchAssembly.GetType("PatchTarget.Target", true);
                    MethodInfo getTargetEnum = targetType.GetMethod("getTargetEnum");
                    m_patchTarget = (EPatchTarget)getTargetEnum.Invoke(null, null);

                }
                else
                {
                    //assume it's production -- this dll was added way back in 5.4.1 i believe
                    m_patchTarget = EPatchTarget.eProduction;
                }
            }
            catch (Exception exce)
            {
                System.Windows.Forms.MessageBox.Show("Fatal error!" + Environment.NewLine + Environment.NewLine + exce.Message);
                return;
            }



            m_tempDir = PatchUtilities.checkTempDirectory(m_patchTarget, false);
            m_baseUrl = PatchUtilities.getPatchServerFromFile(m_bin32Dir) + "live/";
            // isOkToRun is set before the maintenance check, so a locked server shows a message,
            // leaves the flag true and skips the intro text.
            isOkToRun = true;

            //check if servers are locked or not
            if (checkForMaintenance())
            {
                MessageBox.Show("The servers are currently unavailable, please try again later.");
                return;
            }

            //UPDATE info label
            appendOutput("This tool will scan your game folder and verify the integrity of all essential files.  It will then attempt to repair any errors or inconsistencies discovered during the scan."
                + Environment.NewLine + Environment.NewLine
                + "BE AWARE, SOME REPAIR OPTIONS WILL RESET THE GAME'S SETTINGS TO DEFAULT." + Environment.NewLine + Environment.NewLine
                + "Before starting the scan, please ensure there are no running instances of the JALTEVO patcher or game client."
                + Environment.NewLine + Environment.NewLine + "Using base folder " + m_rootGameDir);
        }

        /// <summary>
        /// Safe to call from any thread: off the UI thread it re-posts itself with BeginInvoke and
        /// returns at once, so the worker never waits on the UI, and posts from one thread run in
        /// the order sent. Besides setting the label, it appends the name to the text box.
        /// </summary>
        private void setCurrentFileName(String filename)
        {
            if (InvokeRequired)
            {
                //not 100% what MethodInvoker does, just generating a delegate apparently does not work
                //99% sure its different under 2.0 though
                MethodInvoker mi = new MethodInvoker(delegate { setCurrentFileName(filename); });
                BeginInvoke(mi);
            }
            else
            {
                label_CurFile.Text = filename;
                // Update paints the label right away, which matters when the UI thread is busy, as
                // in OnFormClosing while it blocks on Join.
                label_CurFile.Update();

                appendOutput(filename);
            }
        }

        /// <summary>
        /// Same marshalling as setCurrentFileName, but it writes only the second label and adds
        /// nothing to the text box.
        /// </summary>
        private void setCurrentOp(String currentOp)
        {
            if (InvokeRequired)
            {
                //not 100% what MethodInvoker does, just generating a delegate apparently does not work
                //99% sure its different under 2.0 though
                MethodInvoker mi = new MethodInvoker(delegate { setCurrentOp(currentOp); });
                BeginInvoke(mi);
            }
            else
            {
                label_CurOp.Text = currentOp;
                label_CurOp.Update();
            }
        }

        /// <summary>
        /// Writes every pair as "path--&gt;url" under a heading, on the UI thread.
        /// </summary>
        private void fillTextBox(List<MismatchPair> lines)
        {
            if (InvokeRequired)
            {
                //not 100% what MethodInvoker does, just generating a delegate apparently does not work
                //99% sure its different under 2.0 though
                MethodInvoker mi = new MethodInvoker(delegate { fillTextBox(lines); });
                BeginInvoke(mi);
            }
            else
            {
                appendOutput(Environment.NewLine + Environment.NewLine + "MISMATCHED FILES:");
                foreach(MismatchPair pair in lines)
                {
                    appendOutput(pair.fileName + "-->" + pair.fileUrl);
                }
            }
        }

        void log(String line)
        {
        }

        /// <summary>
        /// Progress callback for Downloader, marshalled like the other setters. It shows MB once
        /// the total is over 1024 KB. For example, a total of 5,242,880 bytes is 5120 KB, so the
        /// label reads "2.5 MB / 5 MB, ETA: …" at the halfway point, while 512,000 bytes is 500 KB
        /// and is shown in KB. "0.##" keeps at most two decimals.
        /// </summary>
        public void onDownloadProgressChanged_Full(float fCurrentBytes, float fTotalBytes, bool bForRepair, String sRemaining)
        {
            if (this.InvokeRequired)
            {
                //not 100% what MethodInvoker does, just generating a delegate apparently does not work
                //99% sure its different under 2.0 though
                MethodInvoker mi = new MethodInvoker(delegate { onDownloadProgressChanged_Full(fCurrentBytes, fTotalBytes, bForRepair, sRemaining); });
                BeginInvoke(mi);
            }
            else
            {
                float curKB = fCurrentBytes / 1024.0f;
                float totalKB = fTotalBytes / 1024.0f;
                float curMB = curKB / 1024.0f;
                float totalMB = totalKB / 1024.0f;

                String op = "";
                if (totalKB > 1024)
                {
                    op = String.Format("{0:0.##} MB / {1:0.##} MB", curMB, totalMB) + ", ETA: " + sRemaining;
                }
                else
                {
                    op = String.Format("{0:0.##} KB / {1:0.##} KB", curKB, totalKB)  + ", ETA: " + sRemaining;
                }

                label_CurOp.Text = op;
            }
        }

        #region handlers

        //stupid handler for crap on different threads
        private void setRunButtonEnabled(Boolean bEnable)
        {
            // Grays and disables Run, Options and the target selector together, or turns them back
            // on; Fix is not touched.
            if (InvokeRequired)
            {
                //not 100% what MethodInvoker does, just generating a delegate apparently does not work
                //99% sure its different under 2.0 though
                MethodInvoker mi = new MethodInvoker(delegate { setRunButtonEnabled(bEnable); });
                BeginInvoke(mi);
            }
            else
            {
                if (bEnable)
                    button_Run.BackColor = System.Drawing.Color.LawnGreen;
                else
                    button_Run.BackColor = System.Drawing.Color.Gray;

                button_Run.Enabled = bEnable;
                button_Options.Enabled = bEnable;
                comboBox_PatchTarget.Enabled = bEnable;
            }
        }

        #endregion

        #region events


        /// <summary>
        /// Sets the quit flag and then blocks until the worker exits. The scan worker checks the
        /// flag between stages and before each file, but fixMismatches never reads it, so closing
        /// during a fix waits for the whole fix to finish.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (m_workThread != null)
            {
                m_bQuitRequested = true;
                setCurrentFileName("Closing. Please wait, this may take a minute...");
                setCurrentOp("Waiting for other threads to shut down...");
                // Join blocks the UI thread; the worker's BeginInvoke calls only queue messages,
                // so they do not hold it up.
                m_workThread.Join();
            }
        }

        #endregion
        #region formfunctions

        //stupid handler for crap on different threads
        private void appendOutput(String line)
        {
            // Each call rebuilds the whole Text with one more line, then moves the caret to the
            // end and scrolls so the newest line stays in view; Refresh repaints at once.
            if (InvokeRequired)
            {
                //not 100% what MethodInvoker does, just generating a delegate apparently does not work
                //99% sure its different under 2.0 though
                MethodInvoker mi = new MethodInvoker(delegate { appendOutput(line); });
                BeginInvoke(mi);
            }
            else
            {
                textBox1.Text += line + Environment.NewLine;
                textBox1.SelectionStart = textBox1.Text.Length;
                textBox1.ScrollToCaret();

                textBox1.Refresh();
            }
        }

        /// <summary>
        /// Like setRunButtonEnabled, but it also shows or hides Fix; (true, false) restores the
        /// idle state after a failed or cancelled scan.
        /// </summary>
        private void setControlsEnabled(Boolean bEnableRun, Boolean bEnableFix)
        {
            if (InvokeRequired)
            {
                //not 100% what MethodInvoker does, just generating a delegate apparently does not work
                //99% sure its different under 2.0 though
                MethodInvoker mi = new MethodInvoker(delegate { setControlsEnabled(bEnableRun, bEnableFix); });
                BeginInvoke(mi);
            }
            else
            {
                if (bEnableRun)
                    button_Run.BackColor = System.Drawing.Color.LawnGreen;
                else
                    button_Run.BackColor = System.Drawing.Color.Gray;

                button_Run.Enabled = bEnableRun;
                button_Options.Enabled = bEnableRun;
                button_fix.Enabled = bEnableFix;
                button_fix.Visible = bEnableFix;

                comboBox_PatchTarget.Enabled = bEnableRun;
            }
        }

        #region utilverifier

        /// <summary>
        /// A lock_override.txt file in bin32 skips the network check and reports the server as
        /// open. Otherwise locked_status.txt is fetched from the server named in bin32's file and
        /// searched case-sensitively for "locked". It is called from switchTarget, so only the
        /// standalone path checks the lock status.
        /// </summary>
        private bool checkForMaintenance()
        {
            const string k_forceFile = "lock_override.txt";

            //check for override, if present, override anything and perform check
            string[] foundOverride = Directory.GetFiles(m_bin32Dir, k_forceFile);
            if (foundOverride.Length > 0)
                return false;

            //grab our server url from the bin32 folder-ed
            String serverUrl = PatchUtilities.getPatchServerFromFile(m_bin32Dir);
            serverUrl += "locked_status.txt";

            // BypassCache forces a fresh download on every call, so a cached copy cannot hide a
            // change in status.
            String result = new WebClient() { CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache) }.DownloadString(serverUrl);

            //looking for word 'locked' within the file
            if (result.Contains("locked"))
                return true;

            return false;
        }



        #endregion;
        #endregion
        #region storejunk

        /// <summary>
        /// The result lists are static and survive earlier runs, so all of them are cleared before
        /// the new worker starts.
        /// </summary>
        private void button_Run_Click(object sender, EventArgs e)
        {
            setCurrentFileName("Starting...");
            setCurrentOp("Starting...");
            
            setRunButtonEnabled(false);
            
            m_hashMisses.Clear();
            m_remoteHashList.Clear();
            m_localHashList.Clear();
            m_localFilesForRemoval.Clear();
            m_localNamesOnDisk.Clear();
            m_mismatches.Clear();
            m_corruptedFileList.Clear();

            // The worker gets a 5 MB stack (5 × 1024 × 1024 bytes).
            m_workThread = new Thread(generateAndCompareHashes, k_threadStackSize);
            m_workThread.Start();

        }

        /// <summary>
        /// Runs on the worker thread. A WebException from the list download is reported and ends
        /// the run with the idle buttons restored; a quit request after any stage does the same. On
        /// success, compareHashes itself switches the UI to the Fix state.
        /// </summary>
        void generateAndCompareHashes()
        {

            try
            {
                getRemoteHashList();
            }
            catch (WebException e)
            {
                appendOutput("Could not obtain the remote file list: " + e.Message);
                setControlsEnabled(true, false);
                return;
            }
            if (m_bQuitRequested)
            {
                setControlsEnabled(true,false);
                return;
            }
            generateHashes();
            if (m_bQuitRequested)
            {
                setControlsEnabled(true, false);
                return;
            }
            compareHashes();
            if (m_bQuitRequested)
            {
                setControlsEnabled(true, false);
                return;
            }
        }

        /// <summary>
        /// Fetches the target's RemoteMD5s.txt with the cache bypassed, decodes it with
        /// Encoding.Default and splits it on '\n'. Lines that mention the repair tool's exe are
        /// dropped, matching the exclusion of that file from the local scan, so the running tool
        /// never shows up as a mismatch.
        /// </summary>
        private void getRemoteHashList()
        {
            WebClient client = new WebClient();
            client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
            setCurrentOp("Obtaining remote file stats...");
            // The list comes from getPatchServerBaseUri for the target, while replacement files
            // are fetched from m_baseUrl, which is read from bin32's server file.
            String fileLoc = PatchUtilities.getPatchServerBaseUri(m_patchTarget) + "RemoteMD5s.txt";

            byte[] remoteplaintext = client.DownloadData(fileLoc);
            m_remoteList = Encoding.Default.GetString(remoteplaintext);

            //exclude repair tool hash
            m_remoteHashList.Clear();
            String[] tempSplit = m_remoteList.Split('\n');
            foreach (String pair in tempSplit)
            {
                if (!pair.ToLower().Contains("jaltevorepairtool.exe"))
                    m_remoteHashList.Add(pair);
            }
        }

        private void generateHashes()
        {
            String rootDir = m_rootGameDir;
            String hashDir = m_tempDir + "pakHash\\";
            setCurrentOp("Generating local file hashes...");

            // Wiping pakHash first removes leftovers from an earlier run, so they are not hashed
            // as members of the first pak.
            if (Directory.Exists(hashDir))
                Directory.Delete(hashDir, true);
            Directory.CreateDirectory(hashDir);

            #region localpaks

            if (Directory.Exists(rootDir))
            {
                DirectoryInfo rootDirInfo = new DirectoryInfo(rootDir);
                // Walks every file under the game root, in all subfolders.
                foreach (FileInfo rootInfo in rootDirInfo.GetFiles("*", SearchOption.AllDirectories))
                {
                    if (m_bQuitRequested)
                        return;
                    // The server's list and the exclusions below name files with '\\'; paths from the
                    // runtime take that form here (no change on Windows).
                    String relative = rootInfo.FullName.Replace(Path.DirectorySeparatorChar, '\\').Replace(rootDir.Replace(Path.DirectorySeparatorChar, '\\'), "");
                    // relative keeps the disk casing for later deletion, and local is the
                    // lowercase form used in hash entries and in the exclusion tests. For example,
                    // root "C:\G\" and file "C:\G\Bin32\A.dll" give "Bin32\A.dll" and
                    // "bin32\a.dll".
                    String local = relative.ToLower();
                    // Skips logs, patcher and user config files, downloaded UI assets, the tool
                    // itself and the lock override. The "user" prefix covers every top-level name
                    // starting with those letters, including user.cfg and USER folders.
                    if (!local.StartsWith("logbackups")
                        && !local.StartsWith("directx9.0c")
                        && !local.StartsWith("bin32\\patcherlogs")
                        && !local.StartsWith("bin32\\license.rtf")
                        && !local.StartsWith("bin32\\mwopatcher.cfg")
                        && !local.StartsWith("bin32\\patchbot.cfg")
                        && !local.StartsWith("bin32\\jaltevorepairtool.exe")
                        && !local.StartsWith("bin32\\lock_override.txt")
                        && !local.StartsWith("omicron.log")
                        && !local.StartsWith("omicrononline.log")
                        && !local.StartsWith("game\\libs\\ui\\screens\\assets\\uiwebdownloads")
                        && !local.StartsWith("systemcfgoverride.cfg")
                        && !local.StartsWith("systemoverride.cfg")
                        && !local.StartsWith("user")
                        && !local.StartsWith("user.cfg"))
                    {
                        setCurrentFileName("Checking file: " + local);
                        // Recorded for every scanned file, pak or not, so compareHashes can map
                        // each lowercase name back to its on-disk path.
                        m_localNamesOnDisk[local] = relative;
                        if (local.EndsWith(".pak", StringComparison.CurrentCultureIgnoreCase))
                        {
                            //attempt unzip the paks and individually process each file
                            if (!Directory.Exists(hashDir))
                                Directory.CreateDirectory(hashDir);

                            setCurrentOp("Unzipping...");
                            try
                            {
                                // Each pak is extracted in full into hashDir so that its members
                                // can be hashed with the same file-based CreateMD5Hash as ordinary
                                // files.
                                using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile(rootInfo.FullName))
                                {
                                    zip.ExtractAll(hashDir);
                                }

                                DirectoryInfo hashDirInfo = new DirectoryInfo(hashDir);
                                List<String> tempList = new List<string>();
                                foreach (FileInfo hashInfo in hashDirInfo.GetFiles("*", SearchOption.AllDirectories))
                                {
                                    // The member's path relative to hashDir, with '\' separators.
                                    String niceFileName = hashInfo.FullName.Replace(Path.DirectorySeparatorChar, '\\').Replace(hashDir.Replace(Path.DirectorySeparatorChar, '\\'), "");
                                    setCurrentOp(niceFileName);
                                    String md5 = PatchUtilities.CreateMD5Hash(hashInfo.FullName).ToLower();
                                    // For example "game\mechs.pak|+|objects\a.cdf|-|<md5>";
                                    // compareHashes takes the part before the first '|' as the
                                    // file name, which here is the pak.
                                    String hashEntry = local + "|+|" + niceFileName + "|-|" + md5;
                                    tempList.Add(hashEntry.ToLower());
                                }
                                // Members are sorted per pak before being added, and the whole
                                // list is sorted again at the end.
                                tempList.Sort();
                                foreach (String tempString in tempList)
                                    m_localHashList.Add(tempString);

                                //   delete files
                                Directory.Delete(hashDir, true);
                                setCurrentOp("");
                            }
                            catch (Exception e)
                            {
                                // Any failure to open, extract or hash marks the whole pak as
                                // corrupted, and none of its entries are added.
                                appendOutput("Caught an exception while processing that file (likely corrupted).  Marked for repair.");
                                appendOutput(e.Message);
                                // What was extracted before the failure is not the next pak's.
                                if (Directory.Exists(hashDir))
                                    Directory.Delete(hashDir, true);

                                // Stored with disk casing; compareHashes lowercases it before
                                // looking it up.
                                m_corruptedFileList.Add(relative);
                            }
                        }
                        else
                        {
                            // Non-pak files give "name|-|md5"; the whole entry is lowercased next,
                            // including the hash.
                            String md5 = PatchUtilities.CreateMD5Hash(rootInfo.FullName);
                            String hashEntry = local + "|-|" + md5;
                            m_localHashList.Add(hashEntry.ToLower());
                        }
                    }
                }
            }
            #endregion
            m_localHashList.Sort();
        }

        /// <summary>
        /// Finds remote entries with no identical local entry, adds corrupted paks and, if enabled,
        /// local files the server does not list, then turns the misses into download pairs and
        /// prints the planned actions. It ends by leaving only Fix enabled.
        /// </summary>
        private void compareHashes()
        {
            Int32 numMisses = 0;
            setCurrentFileName("Comparing hashes...");

            Int32 counter = 0;
            Int32 maxCount = m_remoteHashList.Count;
            foreach (String remote in m_remoteHashList)
            {
                counter++;
                // Progress appears every 100 entries and on the last; for example, 250 entries
                // show 100/250, 200/250 and 250/250.
                if (counter % 100 == 0 || counter == maxCount)
                    setCurrentOp(counter.ToString() + "/" + maxCount.ToString());

                // A remote line is a miss when its lowercased form is not an exact local entry, so
                // a changed hash, a missing file and a missing pak member all count. Empty lines
                // from the split are skipped.
                if (remote != "" && !m_localHashList.Contains(remote.ToLower()))
                {
                    m_hashMisses.Add(remote);
                    numMisses++;
                }
            }

            if (m_bQuitRequested == true)
                return;

            //for processing small bits we'll just throw it into an array
            List<String> remoteFileNames = new List<String>();
            // Collects the distinct lowercase file names, meaning the text before the first '|';
            // for pak members this is the pak's name.
            foreach (String remote in m_remoteHashList)
            {
                if (remote != "")
                {
                    Int32 splitpos = remote.IndexOf('|');
                    String hashfile = remote.Substring(0, splitpos);
                    hashfile = hashfile.ToLower();

                    if (!remoteFileNames.Contains(hashfile))
                        remoteFileNames.Add(hashfile);
                }
            }

            List<String> localFileNames = new List<String>();
            foreach (String local in m_localHashList)
            {
                if (local != "")
                {
                    Int32 splitpos = local.IndexOf('|');
                    String hashfile = local.Substring(0, splitpos);
                    hashfile = hashfile.ToLower();

                    if (!localFileNames.Contains(hashfile))
                        localFileNames.Add(hashfile);
                }
            }

            //fix anything corrupt
            foreach (String corruptFile in m_corruptedFileList)
            {
                // A corrupted pak that the server still lists gets a placeholder-hash miss so it
                // is downloaded again; later steps use only the part before '|'.
                if (remoteFileNames.Contains(corruptFile.ToLower()))
                {
                    m_hashMisses.Add(corruptFile + "|-|0x0x0");
                }
                else if (m_options.TwoWayConsolidation == true)
                {
                    //remove bad file if we dont need it
                    m_localFilesForRemoval.Add(m_rootGameDir + corruptFile);
                }
            }
                

            //get local files not needed to remove
            if (m_options.TwoWayConsolidation == true)
            {
                // Local names that the server does not list are queued for deletion with their
                // on-disk casing; every local name has a key in m_localNamesOnDisk because
                // generateHashes records it before hashing.
                foreach (String localFile in localFileNames)
                {
                    if (!remoteFileNames.Contains(localFile))
                    {
                        m_localFilesForRemoval.Add(m_rootGameDir + m_localNamesOnDisk[localFile]);
                    }
                }
            }

            appendOutput("-----------------------------");
            appendOutput("Scan complete!");
            if (m_hashMisses.Count == 0)
            {
                appendOutput("No mismatches were found!");
            }
            else
            {
                appendOutput("MISMATCHES FOUND!" + Environment.NewLine);
                //fill text box with mismatches
                foreach (String miss in m_hashMisses)
                {
                    MismatchPair newPair = new MismatchPair();
                    String file = "";
                    // Both branches take the text before the first '|': the plain file name, or
                    // the pak that holds a member.
                    if (miss.Contains("|+|"))
                    {
                        file = miss.Substring(0, miss.IndexOf('|'));
                        
                    }
                    else
                    {
                        file = miss.Substring(0, miss.IndexOf('|'));
                        
                    }
                    // An entry that resolves outside the game root, such as "..\x.dll", is skipped
                    // rather than becoming a download target.
                    if (!isWithinGameDir(m_rootGameDir + file))
                        continue;
                    newPair.fileName = m_rootGameDir + file;
                    // For example, root "C:\G\" and file "game\mechs.pak" give fileName
                    // "C:\G\game\mechs.pak" and the URL m_baseUrl + "game/mechs.pak".
                    newPair.fileUrl = m_baseUrl + file.Replace("\\", "/");
                    // Many misses from one pak produce the same pair; skipping the duplicates
                    // depends on how MismatchPair defines equality.
                    if(!m_mismatches.Contains(newPair))
                        m_mismatches.Add(newPair);
                }
                fillTextBox(m_mismatches);
            }

            if (m_localFilesForRemoval.Count > 0)
            {
                if (m_options.TwoWayConsolidation == true)
                {
                    appendOutput(Environment.NewLine + "FOUND LOCAL FILES FOR REMOVAL!" + Environment.NewLine);
                    foreach (String remove in m_localFilesForRemoval)
                    {
                        appendOutput(remove + Environment.NewLine);
                    }
                }
                else
                {
                    appendOutput("Found local files for removal, but the option has been disabled.");
                }
            }

            appendOutput("");
            appendOutput("With the current options, clicking 'Fix' below will:");
            appendOutput("-Resolve any mismatched (invalid) files.");
            if (m_options.TwoWayConsolidation == true)
                appendOutput("-Remove unneeded local files (if any were found).");
            if (m_options.CleanShaders == true)
                appendOutput("-Clean shaders");
            if (m_options.CleanFEData == true)
                appendOutput("-Clean local cache of FE data (fresh data will download the next time the game is run).");
            if (m_options.CleanProfile == true)
                appendOutput("-Clean local profiles, which will reset all local profile settings.");
            if (m_options.CleanSystemOverride == true)
                appendOutput("-Clean systemoverride.cfg, which will reset rendering settings.");

            // Only Fix stays available; Run and Options come back when fixMismatches finishes.
            setFixButtonEnabled(true);
            setOptionsButtonEnabled(false);
            setRunButtonEnabled(false);
            
        }

        /// <summary>
        /// Normalizes both paths and requires the candidate to start with the root plus a
        /// separator, ignoring case. The added separator keeps "C:\G2\x" from passing for root
        /// "C:\G". Any exception from GetFullPath, such as for an invalid path, counts as outside.
        /// </summary>
        private static bool isWithinGameDir(String path)
        {
            try
            {
                String root = Path.GetFullPath(m_rootGameDir);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    root += Path.DirectorySeparatorChar;
                String full = Path.GetFullPath(path);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void setOptionsButtonEnabled(bool enable)
        {
            if ( InvokeRequired )
            {
                MethodInvoker mi = new MethodInvoker(delegate { setOptionsButtonEnabled(enable); });
                BeginInvoke(mi);
            }
            else
            {
                button_Options.Enabled = enable;
            }
        }

        /// <summary>
        /// Fix is visible only while it is enabled.
        /// </summary>
        private void setFixButtonEnabled(bool enable)
        {
            if (InvokeRequired)
            {
                //not 100% what MethodInvoker does, just generating a delegate apparently does not work
                //99% sure its different under 2.0 though
                MethodInvoker mi = new MethodInvoker(delegate { setFixButtonEnabled(enable); });
                BeginInvoke(mi);
            }
            else
            {
                this.button_fix.Enabled = enable;
                this.button_fix.Visible = enable;
            }
        }


        /// <summary>
        /// fixMismatches runs on a new worker with the same stack size; m_workThread now refers to
        /// it, so OnFormClosing waits for this one.
        /// </summary>
        private void button_fix_Click(object sender, EventArgs e)
        {
            setRunButtonEnabled(false);

            m_workThread = new Thread(fixMismatches, k_threadStackSize);
            m_workThread.Start();
            
        }

        /// <summary>
        /// Downloads every mismatch, then applies the cleanups chosen in m_options, which the scan
        /// already listed. The download and removal lists are cleared at the end, so another fix
        /// needs a new scan.
        /// </summary>
        private void fixMismatches()
        {
            setControlsEnabled(false, false);//disable any running buttons

            //resolve mismatches
            appendOutput("");
            appendOutput("Fixing!!!");
            appendOutput("");

            appendOutput("Fixing mismatched files.");
            foreach (MismatchPair pair in m_mismatches)
            {
                // The download goes next to the target as "<path>_fresh", for example
                // "C:\G\game\mechs.pak_fresh", so the old file stays until the new copy is there.
                String tempDownloadFile = pair.fileName + "_fresh";
                setCurrentFileName("Downloading file: " + pair.fileName);
                //attempt to download the file by its name
                Downloader dl = new Downloader();
                // The handler marshals itself to the UI thread, so it can be raised from any
                // thread.
                dl.reportProgress += onDownloadProgressChanged_Full;
                //we pass in full file destination here -- temporaryfile-> idle\mech.pak, for example
                //must move it to final destination now
                dl.DownloadSingleFile(tempDownloadFile, pair.fileUrl, false, false);
                // An existing file is overwritten by copying and the temp file is deleted; a
                // missing target is filled by moving the temp file into place.
                if (File.Exists(pair.fileName))
                {
                    PatchUtilities.safeCopyFile(tempDownloadFile, pair.fileName);
                    PatchUtilities.safeDeleteFile(tempDownloadFile);
                }
                else
                {
                    File.Move(tempDownloadFile, pair.fileName);
                }
            }
            appendOutput(" -Fixed!");

            #region cleanuplocals
            //get rid of local files needing removal
            if (m_options.TwoWayConsolidation == true)
            {
                appendOutput("Cleaning unneeded files.");
                foreach (String file in m_localFilesForRemoval)
                {
                    // After each deletion, the loop below climbs from the file's folder upward,
                    // deleting every folder that has no files and no subfolders, and stops at the
                    // first one that still has content.
                    PatchUtilities.safeDeleteFile(file);
                    // remove empty parents
                    for (String parentDir = Path.GetDirectoryName(file);
                        Directory.GetFiles(parentDir).Length == 0 && Directory.GetDirectories(parentDir).Length == 0;
                        parentDir = Directory.GetParent(parentDir).FullName)
                    {
                        PatchUtilities.safeDeleteDir(parentDir);
                    }
                }
                appendOutput(" -Cleaned!");
            }

            if (m_options.CleanFEData == true)
            {
                appendOutput("Cleaning FE textures.");
                // This is the same folder that generateHashes leaves out of the scan.
                if (Directory.Exists(m_rootGameDir + "Game\\Libs\\UI\\Screens\\Assets\\UIWebDownloads"))
                    PatchUtilities.safeDeleteDir(m_rootGameDir + "Game\\Libs\\UI\\Screens\\Assets\\UIWebDownloads");
                appendOutput(" -Cleaned!");
            }

            if (m_options.CleanSystemOverride == true)
            {
                appendOutput("Cleaning systemoverride.cfg.");
                if (File.Exists(m_rootGameDir + "systemoverride.cfg"))
                    PatchUtilities.safeDeleteFile(m_rootGameDir + "systemoverride.cfg");
                appendOutput(" -Cleaned!");
            }

            if (m_options.CleanShaders == true)
            {
                appendOutput("Cleaning shaders.");

                //find any USER___ folders present in root go from there
                foreach (String userDir in Directory.GetDirectories(m_rootGameDir, "USER*"))
                {
                    // Shaders are removed under every root folder that matches USER*.
                    if (Directory.Exists(userDir + "\\Shaders"))
                        PatchUtilities.safeDeleteDir(userDir + "\\Shaders");
                }

                appendOutput(" -Cleaned!");
            }

            if (m_options.CleanProfile == true)
            {
                appendOutput("Cleaning profiles.");

                //find any USER___ folders present in root go from there
                foreach (String userDir in Directory.GetDirectories(m_rootGameDir, "USER*"))
                {
                    // Profiles are removed under every root folder that matches USER*, which
                    // resets local profile settings.
                    if (Directory.Exists(userDir + "\\Profiles"))
                        PatchUtilities.safeDeleteDir(userDir + "\\Profiles");
                }

                appendOutput(" -Cleaned!");
            }

            #endregion

            setCurrentFileName("Done!");
            setCurrentOp("");

            // Clearing here means a second Fix has nothing to act on until a new scan runs.
            m_mismatches.Clear();
            m_localFilesForRemoval.Clear();

            setRunButtonEnabled(true);
            setOptionsButtonEnabled(true);
        }


        #endregion

        /// <summary>
        /// The dialog is modal; a null result keeps the current options.
        /// </summary>
        private void button_Options_Click(object sender, EventArgs e)
        {
            RepairOptions ret = RepairToolOptionsForm.ShowModal(m_options);
            if (ret != null)
                m_options = ret;
        }
        #region nonpatcherfunctions
        
        /// <summary>
        /// Copies only a non-empty selection, as Unicode text.
        /// </summary>
        private void copyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (this.textBox1.SelectionLength > 0)
            {
                Clipboard.SetText(this.textBox1.SelectedText, TextDataFormat.UnicodeText);
            }
        }

        private void selectAllToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.textBox1.SelectAll();
        }
        #endregion

        /// <summary>
        /// Matches the exact strings added in determineInstalledVersions, so changing either side
        /// means changing the other.
        /// </summary>
        private void comboBox_PatchTarget_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (comboBox_PatchTarget.SelectedItem == null)
            {
                return;
            }
            else if ((string)comboBox_PatchTarget.SelectedItem == "Production (Live)")
            {
                switchTarget(EPatchTarget.eProduction);
            }
            else if ((string)comboBox_PatchTarget.SelectedItem == "Stable")
            {
                switchTarget(EPatchTarget.eStable);
            }
            else if ((string)comboBox_PatchTarget.SelectedItem == "Stage")
            {
                switchTarget(EPatchTarget.eLiveStage);
            }
            else if ((string)comboBox_PatchTarget.SelectedItem == "Public Test")
            {
                switchTarget(EPatchTarget.ePublicTest);
            }
        }
    }
}
