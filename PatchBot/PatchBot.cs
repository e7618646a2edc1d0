/*
 * Updates a local install from a patch server: it reads a version inventory, queues the patch zips
 * newer than the local version, and for each one downloads it, checks its MD5, extracts it to a
 * temp stage, builds patched files there and swaps them into the install with __old backups for
 * rollback. initiatePatchProcess drives the run, waiting until startPatching clears a static flag,
 * and reports through the delegate fields. Flags, indices and paths are static and shared. Pak
 * archives are patched in a nested stage chosen by m_bPatchingPak, which redirects every stage
 * getter. Hash failures are re-downloaded after the last patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ionic.Zip;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Net.Cache;
using PatchUtil;
using System.Security.Cryptography;
using System.Net;

namespace PatchBot
{
    /// <summary>
    /// Instance fields hold per-run staging data such as the patch list and file pairs, while
    /// flags, indices, paths and the downloader are static, so stopPatchBot, startPatching and the
    /// static getters act on whichever instance is running. Callbacks fire on the thread running
    /// initiatePatchProcess.
    /// </summary>
    public class PatchBot
    {
        // Delegate, this is the callback function definition for progress.
        public delegate void OnDownloadComplete();
        public delegate void OnDownloadProgressChanged(float fCurrentBytes, float fTotalBytes);
        /// <summary>
        /// sRemaining is passed through unchanged from the downloader's progress report via
        /// downloadProgressChanged_Full.
        /// </summary>
        public delegate void OnDownloadProgressChanged_Full(float fCurrentBytes, float fTotalBytes, string sRemaining);
        public delegate void OnNotifyPatchComplete(string a_message);
        /// <summary>
        /// a_progressPct is on a 0 to 100 scale; the main bar value is capped at 100 by
        /// setMainProgress, but sub bar values are passed on without a cap.
        /// </summary>
        public delegate void OnProgressChanged(EProgressType a_progType, float a_progressPct);
        public delegate void OnQuitRequired();
        public delegate void OnReadyToPatch();
        public delegate void OnStatusChanged(EStatusType a_statusType, EStatus a_status, string a_message);
        public delegate void PatchProcessComplete();


        /// <summary>
        /// Background entry point whose Object parameter fits thread-pool style callbacks; state is
        /// not read. On a normal return m_bReadyToQuit is set whatever doInitiation returned, and
        /// m_bIsPatching is cleared only on success. An exception escaping the run is logged and
        /// the host is asked to quit; m_bReadyToQuit is left as it was on that path.
        /// </summary>
        public void initiatePatchProcess(Object state)
        {
            try
            {
                if (doInitiation())
                    m_bIsPatching = false;
                m_bReadyToQuit = true;
            }
            catch (Exception e)
            {
                log("Caught an exception somewhere in the patcher.  Closing down...",
                    EStatusType.eStatusMain, EStatus.eStatusNone);
                log("Exception messages:", EStatusType.eStatusMain, EStatus.eStatusNone);
                // Each layer of the run wraps failures with its own message, so walking
                // InnerException logs the outer context first and the original error last.
                while (e != null)
                {
                    log(e.Message, EStatusType.eStatusMain, EStatus.eStatusNone);
                    e = e.InnerException;
                }

                m_bIsPatching = false;
                if (onQuitRequired != null)
                    onQuitRequired();
            }
        }

        /// <summary>
        /// Runs one full update: inventory check, early exit when nothing is queued, a wait for the
        /// go-ahead, then one beginPatch per queued patch. Returns false when the inventory check
        /// fails, the user quits while waiting, or a patch stops early (download cancel, hash
        /// refusal, quit, sentinel restart); returns true when already up to date or finished.
        /// </summary>
        private bool doInitiation()
        {
            try
            {
                if (!checkServerPatchInventory())
                {
                    log("Had an error while checking for the patch inventory...", EStatusType.eStatusMain, EStatus.eStatusNone);
                    onQuitRequired();
                    return false;
                }
            }
            catch (Exception e)
            {
                // Exceptions from the inventory check, including Cancel on a connection-error
                // dialog, are wrapped here and end up in initiatePatchProcess's handler.
                throw new Exception("Caught an error while checking for the patch inventory in doInitiation().", e);
            }

            // An empty queue means the inventory listed nothing newer than the local version.
            if (m_patchesToApply.Count == 0)
            {
                notifyPatchComplete("Already up-to-date");
                m_bReadyToQuit = true;
                return true;
            }
            else if (m_bWaitingToPatch)
            {
                // The host is prompted only while the wait flag is still set; if startPatching
                // already ran, the prompt is skipped and patching begins at once.
                onReadyToPatch();
            }
            else
            {
                //  Patch bot was already told to begin.
            }

            // Polls once a second: startPatching clears m_bWaitingToPatch and stopPatchBot sets
            // m_bQuitPatchBot, so either ends the wait within about a second.
            while (m_bWaitingToPatch)
            {
                System.Threading.Thread.Sleep(1000);
                if (m_bQuitPatchBot)
                    return false;
            }

            m_currentPatchIndex = 0;

            statusChanged(EStatusType.eStatusCurOpShort, EStatus.eStatusNone, "Starting patch");
            // The temp root is fixed once here; every stage path (patchFiles, patchedFiles,
            // pakPatch) is built from it.
            m_tempFolder = PatchUtilities.checkTempDirectory(m_patchTarget, false);

            // patchCount only repeats the body Count times; which patch runs is chosen by
            // m_currentPatchIndex, which completePatch advances. With three patches the passes use
            // indices 0, 1 and 2. After each pass the version is reread from the base folder so
            // the log shows the version just reached.
            for (int patchCount = m_patchesToApply.Count; patchCount > 0; patchCount--)
            {
                if (beginPatch() == false)
                    return false;

                determineBaseVersionNum();
            }

            m_bIsPatching = false;

            notifyPatchComplete("Update complete");

            return true;
        }


        /// <summary>
        /// Prepares and runs the patch at m_currentPatchIndex. m_bIsPatching stays false while the
        /// stage is emptied and the zip is fetched, and is set true once fetchPatchFilesZip
        /// returns, whether it succeeded or not.
        /// </summary>
        private bool beginPatch()
        {
            m_bIsPatching = false;

            // Shown 1-based: index 1 with three patches reads "Patch 2 of 3".
            statusChanged(EStatusType.eStatusCurPatch, EStatus.eStatusSuccess, String.Format("Patch {0} of {1}", m_currentPatchIndex + 1, PatchBot.getNumPatchesToApply()));

            // The main bar is reset only from the second patch on; the first starts from its
            // current value.
            if (m_currentPatchIndex > 0)
            {
                setMainProgress(0f);
            }

            // Clearing keeps performPatch's swap loop limited to pairs created for this patch.
            m_patchFileList.Clear();

            try
            {
                preparePatchStage();
            }
            catch (Exception e)
            {
                throw new Exception("Error in beginPatch() while calling preparePatchStage()", e);
            }

            if (!fetchPatchFilesZip())
            {
                m_bIsPatching = true;
                return false;
            }

            m_bIsPatching = true;

            return true;
        }


        /// <summary>
        /// Downloads the zip named after the current inventory entry (entry plus .zip) from the
        /// server patch URI and verifies it. The downloader's return value is treated as the
        /// expected MD5 string, with "-1" meaning a download error and "StopDownload" a cancel. The
        /// loop repeats only when the user picks Retry after a hash mismatch; every other path
        /// returns.
        /// </summary>
        private bool fetchPatchFilesZip()
        {
            String fileName = String.Format("{0}.zip", m_patchesToApply[m_currentPatchIndex]);

            log("Fetching update from server...", EStatusType.eStatusMain, EStatus.eStatusNone);
            Uri patchUri = new Uri(PatchUtil.PatchUtilities.getPatchServerUriFromFile(m_ePatchType, false, getBin32Folder()) + fileName);
            setPatchZipPath(getCurTempRootDir() + fileName);
            // Rate tracking in patchFilesDownloadProgress_Full starts from this download's start
            // time and zero megabytes.
            m_timeAtLastDownloadUpdate = System.DateTime.Now;
            m_mbReceivedAtLastUpdate = 0;
            String md5hash;            

            while (true)
            {
                statusChanged(EStatusType.eStatusCurOpShort, EStatus.eStatusSuccess, "Downloading");
                md5hash = m_downloader.DownloadSingleFile(getPatchZipPath(), patchUri.ToString(), false, false);

                //  check if downloaded file is corrupt!
                if ((md5hash != "-1") && (md5hash != "StopDownload"))
                {
                    String patchfileHash = "";
                    if (File.Exists(getPatchZipPath()))
                        patchfileHash = PatchUtilities.CreateMD5Hash(getPatchZipPath());

                    // On the test stage a response of "No MD5 tag" is accepted by copying the
                    // local hash into the expected value, so the mismatch branch below is skipped.
                    if ((m_patchTarget == EPatchTarget.eTestStage) &&
                        (md5hash == "No MD5 tag"))
                    {
                        MessageBox.Show("Using test server, MD5 hash check disregarded.");
                        md5hash = patchfileHash;
                    }

                    //  md5 check failed!
                    if (md5hash != patchfileHash)
                    {
                        // A mismatch lets the user retry the download or cancel; cancel deletes
                        // the downloaded zip and asks the host to quit.
                        log("Hash mismatch.  Found " + patchfileHash.ToString() + ", expected " + md5hash.ToString(),
                            EStatusType.eStatusMain, EStatus.eStatusNone);
                        DialogResult messageResult =
                            CustomTextBox.ShowBox(
                                "MD5 Hash Mismatch",
                                "The downloaded file is corrupt.  The MD5 hash of the local file doesn't match that of the file on the server.  Would you like to retry?",
                                "Retry",
                                "Cancel"
                                );
                        // Retry is the button that maps to DialogResult.Yes here; any other result
                        // takes the cancel branch.
                        if (messageResult == DialogResult.Yes)
                        {
                            String badFile = getPatchZipPath();

                            //  delete the file before retrying so in the event there is a server-side corruption problem, the user won't be stuck
                            //  with a bad file.
                            String localAppDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.InternetCache);
                            String fileToDelete = localAppDataFolder + "\\" + Path.GetFileName(badFile);

                            if (File.Exists(badFile))
                                PatchUtilities.safeDeleteFile(badFile);
                            if (File.Exists(fileToDelete))
                                PatchUtilities.safeDeleteFile(fileToDelete);

                            // Back to the top of the loop to download again to the same path from
                            // the same URI.
                            continue;
                        }
                        else
                        {
                            if (File.Exists(getPatchZipPath()))
                            {
                                PatchUtilities.safeDeleteFile(getPatchZipPath());
                            }

                            onQuitRequired();
                            return false;
                        }
                    }

                    // A verified zip goes straight on to extraction and patching; the result of
                    // the whole patch becomes this method's result.
                    return patchFilesDownloadComplete();
                }
                else
                    break;
            }

            //  we're here due to an error in the download
            if (md5hash == "StopDownload")
                log("Download canceled.", EStatusType.eStatusMain, EStatus.eStatusNone);
            else
                log("There was an error while downloading the patch file.  The patcher will now close.", EStatusType.eStatusMain, EStatus.eStatusNone);

            // Both a cancel and a download error end the run by asking the host to quit and
            // returning false to doInitiation.
            onQuitRequired();
            return false;
        }


        /// <summary>
        /// Extracts the verified zip into the patchFiles stage, overwriting leftovers silently,
        /// with per-entry progress on the sub bar, then hands over to completePatch.
        /// </summary>
        private bool patchFilesDownloadComplete()
        {
            statusChanged(EStatusType.eStatusCurOpShort, EStatus.eStatusSuccess, "Preparing Patch");

            try
            {
                using (var updateZip = new ZipFile(getPatchZipPath()))
                {
                    log("Extracting patch zip...", EStatusType.eStatusMain, EStatus.eStatusNone);
                    updateZip.ExtractProgress += new EventHandler<ExtractProgressEventArgs>(extractPatchZipEventHandler);
                    updateZip.ExtractAll(getPatchFilesDir(), ExtractExistingFileAction.OverwriteSilently);
                }
            }
            catch (Exception e)
            {
                // A disk-full failure is rethrown as InsufficialDiskSpaceException naming the
                // drive root of the zip path, such as C:\ for C:\Temp\p.zip; anything else is
                // rethrown with throw; so its stack trace survives.
                int hr = Marshal.GetHRForException(e);
                if (hr == -2147024784)      //  -2147024784 == 0x80070070, "There is not enough space on the disk."
                {
                    string driveLetter = Path.GetPathRoot(getPatchZipPath());
                    throw new InsufficialDiskSpaceException("Insufficient disk space on " + driveLetter, e);
                }
                throw;
            }
            // Clears the sub bar and both current-operation texts once extraction is done.
            hideSubProgress();

            log("Download is complete, now to process the patch...", EStatusType.eStatusMain, EStatus.eStatusNone);

            return completePatch();
        }




        /// <summary>
        /// Runs the two passes for one patch: createPatchedFiles builds results in the patchedFiles
        /// stage, then performPatch moves them into the install. Afterwards the index advances, the
        /// zip is deleted and, after the last patch, the temp folder is cleared and hash-mismatched
        /// files are re-downloaded and copied over the install. Every exception leaves wrapped in
        /// one naming this method.
        /// </summary>
        private bool completePatch()
        {
            statusChanged(EStatusType.eStatusCurOpShort, EStatus.eStatusSuccess, "Patching");

            try
            {
                if (createPatchedFiles() == false)
                    return false;

                DateTime startTime = DateTime.Now;
                // A fixed pause of at least 750 ms, taken in 20 ms sleeps, between building and
                // applying the patched files.
                while ((DateTime.Now - startTime).TotalMilliseconds < 750)
                {
                    System.Threading.Thread.Sleep(20);
                }

                if (performPatch() == false)
                    return false;

                startTime = DateTime.Now;
                while ((DateTime.Now - startTime).TotalMilliseconds < 750)
                {
                    System.Threading.Thread.Sleep(20);
                }

                // Advanced before the last-patch test: with two patches, the second pass raises
                // the index to 2, which equals Count and triggers cleanup and repair.
                m_currentPatchIndex++;

                if (File.Exists(getPatchZipPath()))
                {
                    PatchUtilities.safeDeleteFile(getPatchZipPath());
                }

                if (m_currentPatchIndex == m_patchesToApply.Count)
                {
                    m_iNumPatchesToApply = 0;
                    try
                    {
                        // true also deletes the zip files kept during the run; a temp root that no
                        // longer exists is not an error here.
                        EmptyTempFolder(true);
                    }
                    catch (DirectoryNotFoundException)
                    {
                        // This is OK
                    }

                    // m_mismatchedFiles collects relative paths from every patch of this run,
                    // either single files or whole pak names. Each is fetched from the server's
                    // live folder into temp\mismatch, and only after all downloads are copies made
                    // over the install.
                    if (m_mismatchedFiles.Count > 0)
                    {
                        string serverDirPath = PatchUtilities.getPatchServerFromFile(getBin32Folder()) + "live/";
                        // Drops the Bin32 segment to get the install root, e.g. D:\Game\Bin32\
                        // becomes D:\Game\.
                        string repairFolder = getBin32Folder().Replace("Bin32\\", "");
                        string downloadBasePath = getCurTempRootDir() + "mismatch\\";

                        statusChanged(EStatusType.eStatusMain, EStatus.eStatusSuccess, "Repairing");
                        log("Hash mismatch(es) found.  Repairing install base...", EStatusType.eStatusMain, EStatus.eStatusNone);
                        foreach (string mismatchFile in m_mismatchedFiles)
                        {
                            statusChanged(EStatusType.eStatusMain, EStatus.eStatusSuccess, "Downloading...");
                            // Server paths use forward slashes, so Data\x.pak becomes Data/x.pak
                            // in the URI.
                            string serverFile = mismatchFile.Replace("\\", "/");
                            log("Downloading fresh file: " + mismatchFile, EStatusType.eStatusMain, EStatus.eStatusNone);
                            statusChanged(EStatusType.eStatusCurOpShort, EStatus.eStatusSuccess, "Repair");
                            m_downloader.DownloadSingleFile(downloadBasePath + mismatchFile, serverDirPath + serverFile, true, false);
                        }

                        //  copy the files we downloaded over the dirty files on the client
                        foreach (string mismatchFile in m_mismatchedFiles)
                        {
                            try
                            {
                                statusChanged(EStatusType.eStatusCurOpShort, EStatus.eStatusSuccess, "Finishing repairs");
                                PatchUtilities.safeCopyFile(downloadBasePath + mismatchFile, repairFolder + mismatchFile);
                            }
                            catch (Exception e)
                            {
                                log("Caught exception while repairing in completePatch(): " + e.Message, EStatusType.eStatusMain, EStatus.eStatusNone);
                                // Rethrown so the outer handler wraps it; a repair copy failure
                                // ends the run.
                                throw e;
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                throw new Exception("Caught exception in completePatch().", e);
            }
            
            return true;
        }


        /// <summary>
        /// Moves this patch's results into the install in two steps. First the patchedFiles stage
        /// is walked and applyPatchedFile applies deletions and copies each __new result over the
        /// base folder's __new copy; then the pairs in m_patchFileList are swapped into place, each
        /// replaced file first saved as __old so a failure can roll back. Returns false when the
        /// user quits or a sentinel restart is needed.
        /// </summary>
        private bool performPatch()
        {
            var patchFilesDir = new DirectoryInfo(getPatchedFilesDir());
            m_curPatchFileIndex = 0;
            m_numPatchFiles = patchFilesDir.GetFiles("*", SearchOption.AllDirectories).Length;

            if (m_numPatchFiles > 0)
            {
                // This pass shares 20 points of the main bar, e.g. 40 staged files add 0.5 each;
                // an empty stage adds nothing and avoids a division by zero.
                m_perFileProgressContrib = 20.0f / m_numPatchFiles;
            }
            else
            {
                m_perFileProgressContrib = 0.0f;
            }

            if (m_bQuitPatchBot) return false;
            try
            {
                PatchUtilities.traverseDirRecursive(patchFilesDir, applyPatchedFile, applyPatchedDir);
            }
            catch (Exception e)
            {
                throw new Exception("performPatch() failed!", e);
            }
            


            //  finalize the patch
            bool bRequireSentinelRestart = false;
            statusChanged(EStatusType.eStatusCurOpShort, EStatus.eStatusSuccess, "Finalizing Patch");

            List<PatchedFile> patchBackupList = new List<PatchedFile>();

            if (m_bQuitPatchBot) return false;
            // Swap order follows m_patchFileList, which is performPatchOp's traversal order;
            // delete operations have pairs here but no case, since applyPatchedFile already
            // removed their targets.
            foreach (PatchFilePair curFilePair in m_patchFileList)
            {
                try
                {
                    // Quitting here throws so the catch below restores every file already swapped.
                    if (m_bQuitPatchBot)
                    {
                        log("User chose to quit while swapping was taking place.  Firing exception to force a rollback...", EStatusType.eStatusMain, EStatus.eStatusNone);
                        throw new Exception("User aborted patch while file swapping was happening.");
                    }
                    switch (curFilePair.patchOp)
                    {
                        case EPatchOp.eNewFile:
                            // Files matched by RequiresSentinelProcessing are not replaced
                            // directly: the new content is written beside them as name__sentinel
                            // and a restart through the sentinel executable is requested. The
                            // backup entry records the installed path so rollback can delete it.
                            if (RequiresSentinelProcessing(curFilePair.OriginalFileName))
                            {
                                PatchUtilities.safeCopyFile(curFilePair.NewFileName, curFilePair.OriginalFileName + "__sentinel");
                                bRequireSentinelRestart = true;
                            }
                            else
                            {
                                PatchUtilities.safeCopyFile(curFilePair.NewFileName, curFilePair.OriginalFileName);
                                PatchUtilities.safeDeleteFile(curFilePair.NewFileName);
                            }

                            PatchedFile newfile_file = new PatchedFile();
                            newfile_file.backupFileName = curFilePair.OriginalFileName;
                            newfile_file.patchOp = curFilePair.patchOp;
                            patchBackupList.Add(newfile_file);
                            break;
                        case EPatchOp.ePatchFile:
                            if (RequiresSentinelProcessing(curFilePair.OriginalFileName))
                            {
                                PatchUtilities.safeCopyFile(curFilePair.NewFileName, curFilePair.OriginalFileName + "__sentinel");
                                bRequireSentinelRestart = true;
                            }
                            else
                            {
                                string backupFile = curFilePair.OriginalFileName + "__old";
                                // A stale backup from an earlier run is removed so the copy below
                                // starts fresh.
                                if (File.Exists(backupFile))
                                {
                                    PatchUtilities.safeDeleteFile(backupFile);
                                }
                                log("Create a backup of " + curFilePair.OriginalFileName, EStatusType.eStatusMain, EStatus.eStatusNone);
                                // The __old backup is recorded before the original is overwritten,
                                // so a failure on the copy below can still be rolled back.
                                PatchUtilities.safeCopyFile(curFilePair.OriginalFileName, backupFile);

                                PatchedFile patchFileBackup = new PatchedFile();
                                patchFileBackup.backupFileName = backupFile;
                                patchFileBackup.patchOp = curFilePair.patchOp;

                                patchBackupList.Add(patchFileBackup);

                                log("Replacing base file " + curFilePair.OriginalFileName, EStatusType.eStatusMain, EStatus.eStatusNone);
                                PatchUtilities.safeCopyFile(curFilePair.NewFileName, curFilePair.OriginalFileName);

                                PatchUtilities.safeDeleteFile(curFilePair.NewFileName);

                                log("Re-instating read-only.", EStatusType.eStatusMain, EStatus.eStatusNone);
                                FileAttributes newAttrib = File.GetAttributes(curFilePair.OriginalFileName);
                                // The installed file is left read-only; applyPatchFile strips the
                                // flag again before patching it next time.
                                File.SetAttributes(curFilePair.OriginalFileName, (newAttrib | FileAttributes.ReadOnly));
                            }
                            break;
                    }
                }
                catch (Exception e)
                {
                    log("Failed swapping files!!!", EStatusType.eStatusMain, EStatus.eStatusNone);

                    // Rollback walks every recorded entry: patched files get their __old copy back
                    // under the name with __old removed, and new files are deleted. Errors during
                    // rollback are ignored so each entry is tried, then the original failure is
                    // rethrown wrapped.
                    foreach (PatchedFile pFile in patchBackupList)
                    {
                        try
                        {
                            switch (pFile.patchOp)
                            {
                                case EPatchOp.ePatchFile:
                                    if (File.Exists(pFile.backupFileName))
                                    {
                                        string originalFileName = pFile.backupFileName.Replace("__old", "");
                                        PatchUtilities.safeCopyFile(pFile.backupFileName, originalFileName);
                                        PatchUtilities.safeDeleteFile(pFile.backupFileName);
                                    }
                                    break;
                                case EPatchOp.eNewFile:
                                    //  this operation was to replace a null file with a full file.  Delete the one that was put in.
                                    PatchUtilities.safeDeleteFile(pFile.backupFileName);
                                    break;
                            }
                        }
                        catch (Exception) { }
                    }
                    throw new Exception("Failed swapping files!!!", e);
                }
            }

            //  delete the backup files
            if (patchBackupList.Count > 0)
            {
                // Only __old backups are deleted; new-file entries point at installed files and
                // are left alone.
                foreach (PatchedFile backupFile in patchBackupList)
                {
                    if (backupFile.patchOp == EPatchOp.ePatchFile)
                    {
                        log("Removing backup file " + backupFile.backupFileName, EStatusType.eStatusMain, EStatus.eStatusNone);
                        PatchUtilities.safeDeleteFile(backupFile.backupFileName);
                    }
                }
            }

            // The sentinel executable is started hidden from the bin folder with the argument
            // sentinel, then this application exits; returning false stops the remaining patches.
            if (bRequireSentinelRestart)
            {
                string exeFolder = getBin32Folder();

                ProcessStartInfo cmd = new ProcessStartInfo(exeFolder + "\\BootstrapSentinel.exe");
                cmd.WorkingDirectory = Directory.GetCurrentDirectory();
                cmd.WindowStyle = ProcessWindowStyle.Hidden;
                cmd.Arguments = "sentinel";
                log("Starting Sentinel...", EStatusType.eStatusMain, EStatus.eStatusNone);



                Process.Start(cmd);

                log("(...and closing bootstrapper.)", EStatusType.eStatusMain, EStatus.eStatusNone);

                m_bReadyToQuit = true;
                Application.Exit();
                Application.ExitThread();
                return false;
            }

            return true;
        }


        /// <summary>
        /// First pass over the extracted patch: counts the operations, then walks the stage again
        /// calling performPatchOp for each file and performDirPatchOp for each directory. A count
        /// of zero is treated as a broken extraction and throws. Returns false only when the user
        /// has already asked to quit.
        /// </summary>
        private bool createPatchedFiles()
        {
            var patchFilesPath = getPatchFilesDir();
            var patchFilesDir = new DirectoryInfo(patchFilesPath);
            m_numPatchFiles = 0;
            m_numPatchFilesInclPakContents = 0;

            try
            {
                PatchUtilities.traverseDirRecursive(
                            patchFilesDir,
                            countPatchFiles,
                            null);
                if (m_numPatchFiles <= 0)
                {
                    throw new Exception(String.Format("Error doing file count traversal of {0}!", patchFilesPath));
                }
            }
            catch (Exception e)
            {
                throw new Exception("createPatchedFiles() failed during first iteration!", e);
            }

            // This pass shares 35 points of the main bar over every operation including the
            // entries inside pak patches, which also step the bar. Example: 5 loose files plus one
            // pak patch holding 9 entries gives 6 + 9 = 15, about 2.33 points each. Added to the
            // download share and performPatch's 20 the total can pass 100, which setMainProgress
            // caps.
            m_perFileProgressContrib = 35.0f / m_numPatchFilesInclPakContents;

            m_curPatchFileIndex = 0;

            if (m_bQuitPatchBot) return false;
            try
            {
                PatchUtilities.traverseDirRecursive(
                            patchFilesDir,
                            performPatchOp,
                            performDirPatchOp);
            }
            catch (Exception e)
            {
                throw new Exception("createPatchedFiles() failed during second iteration! ", e);
            }

            return true;
        }

        /// <summary>
        /// Counts one operation per delete, new or patch file; hash, manifest and other types are
        /// not counted. A pak patch is opened to add its file entries other than .hash files, so
        /// createPatchedFiles can size steps for the nested pass. Bumpers.pak is excluded here as
        /// in applyPatchFile, where it is patched as a plain binary, so both agree.
        /// </summary>
        private void countPatchFiles(FileInfo a_curPatchFile)
        {
            EPatchOp curPatchOp = PatchUtilities.getPatchOp(a_curPatchFile);
            switch (curPatchOp)
            {
                case EPatchOp.eDeleteDir:
                case EPatchOp.eDeleteFile:
                case EPatchOp.eNewFile:
                case EPatchOp.ePatchFile:
                    m_numPatchFiles++;
                    m_numPatchFilesInclPakContents++;
                    if (curPatchOp == EPatchOp.ePatchFile)
                    {
                        string strippedName = PatchUtilities.stripPatchFileExt(a_curPatchFile.FullName);
                        if (PatchUtilities.isPakFile(strippedName)
                            && !strippedName.Contains("Bumpers.pak")
                            )
                        {
                            var pakFile = new ZipFile(a_curPatchFile.FullName);
                            var files = pakFile.SelectEntries("(name != *.hash) AND (type = F)");
                            int fileCount = files.Count;
                            pakFile.Dispose();
                            m_numPatchFilesInclPakContents += fileCount;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Handles one file of the patch stage, at top level or, with m_bPatchingPak set, for each
        /// entry inside a pak patch. It skips hash and manifest files and paths already marked
        /// mismatched, checks the target against its hash sibling, then either builds the result in
        /// the patchedFiles stage (pak mode) or records a PatchFilePair for performPatch's swap. In
        /// pak mode a failure marks the whole pak name rather than the entry.
        /// </summary>
        private void performPatchOp(FileInfo a_curPatchFile)
        {
            EPatchOp curPatchOp = PatchUtilities.getPatchOp(a_curPatchFile);
            if (curPatchOp == EPatchOp.eHashFile || curPatchOp == EPatchOp.eManifestFile)
            {
                return;
            }

            // Only top-level files advance the logged counter; pak entries are not in
            // m_numPatchFiles.
            if (!m_bPatchingPak)
            {
                m_curPatchFileIndex++;
                PatchBot.log(String.Format("Patching file {0} of {1} - {2}", m_curPatchFileIndex, m_numPatchFiles,
                    PatchUtilities.stripPatchFileExt(a_curPatchFile.Name)), EStatusType.eStatusMain, EStatus.eStatusNone);
            }

            try
            {
                string relDirPath = PatchUtilities.getRelDirPath(a_curPatchFile.DirectoryName, getPatchFilesDir());
                string strippedPatchName = PatchUtilities.stripPatchFileExt(a_curPatchFile.Name);
                string baseFilePath = getBaseFilesDir() + relDirPath + strippedPatchName;

                if (m_bPatchingPak)
                {
                    // Returning here also skips the progress step at the end, so mismatched files
                    // don't advance the bar.
                    if (m_mismatchedFiles.Contains(m_curBasePakName))
                        return;
                }
                else
                {
                    if (m_mismatchedFiles.Contains(relDirPath + strippedPatchName))
                        return;
                }

                if (m_bPatchingPak)
                {
                    if (curPatchOp == EPatchOp.ePatchFile)
                    {
                        string strippedFileFilter = "name = '" + strippedPatchName + "'";
                        // In pak mode the base entry is pulled from the open base pak into
                        // pakPatch\base, so baseFilePath points at a real file for the delta.
                        m_curBasePak.ExtractSelectedEntries(strippedFileFilter, relDirPath, getBaseFilesDir());
                    }
                }

                //  array of full paths to be applied to-be-patched file(s)
                string[] fileToPatchList = new string[1] { "" };

                switch (curPatchOp)
                {
                    case EPatchOp.ePatchFile:
                        if (!File.Exists(baseFilePath))
                        {
                            // Is it a null file?
                            if (m_bPatchingPak)
                            {
                                m_mismatchedFiles.Add(m_curBasePakName);
                            }
                            else
                            {
                                m_mismatchedFiles.Add(relDirPath + strippedPatchName);
                            }
                            return;
                        }
                        else if (!PatchUtilities.isPakFile(baseFilePath)
                                || baseFilePath.Contains("Bumpers.pak")
                                )
                        {
                            // Only plain files get the hash check; a pak base keeps the empty
                            // marker because its entries are checked one by one in the nested
                            // pass.
                            fileToPatchList[0] = baseFilePath;
                        }
                        goto case EPatchOp.eDeleteFile;
                    case EPatchOp.eNewFile:
                        fileToPatchList[0] = a_curPatchFile.FullName;
                        goto case EPatchOp.eDeleteFile;
                    case EPatchOp.eDeleteFile:
                    case EPatchOp.eDeleteDir:
                        //  make sure the patched file exists and that it's not corrupt
                        string hashFile;
                        if(fileToPatchList[0] != "")
                        {
                            hashFile = Path.Combine(a_curPatchFile.DirectoryName, strippedPatchName) + PatchUtilities.getHashFileExt();
                            // The expected hash is read from the sibling named after the target
                            // with the hash extension. For a patch it is compared with the
                            // unpatched base; for a new file, with the new file itself.
                            string fileHash = File.ReadAllText(hashFile);
                            string newFileHash = PatchUtilities.CreateMD5Hash(fileToPatchList[0]);
                            if (fileHash != newFileHash)
                            {
                                // A new-file mismatch deletes whatever sits at the base path; a
                                // patch mismatch only queues the path for repair, and the patch
                                // below still runs.
                                if (curPatchOp == EPatchOp.eNewFile)
                                {
                                    log("Found a pre-existing file where none was expected: " + fileToPatchList[0], EStatusType.eStatusMain, EStatus.eStatusNone);
                                    PatchUtilities.safeDeleteFile(baseFilePath); //  yank it out
                                }
                                else
                                {
                                    if (m_bPatchingPak)
                                    {
                                         m_mismatchedFiles.Add(m_curBasePakName);
                                    }
                                    else
                                    {
                                        m_mismatchedFiles.Add(relDirPath + strippedPatchName);
                                    }
                                }
                            }
                        }
                    
                        //  Patch exists and is not corrupt
                        //  Do patch ops
                        string patchedDir = getPatchedFilesDir() + relDirPath;
                        string patchedFile = patchedDir + strippedPatchName;
                        Directory.CreateDirectory(patchedDir);

                        if (m_bPatchingPak)
                        {
                            switch (curPatchOp)
                            {
                                case EPatchOp.ePatchFile:
                                    // In pak mode results go straight to the patchedFiles stage;
                                    // applyPatchedFile later writes them into the base pak.
                                    applyPatchFile(baseFilePath, patchedFile, a_curPatchFile.FullName);
                                    break;
                                case EPatchOp.eNewFile:
                                    PatchUtilities.safeCopyFile(a_curPatchFile.FullName, patchedFile);
                                    break;
                                case EPatchOp.eDeleteFile:
                                case EPatchOp.eDeleteDir:
                                    {
                                        try
                                        {
                                            //  copy files to patched dir so the sync dir step recognizes them as deleted.
                                            PatchUtilities.safeCopyFile(a_curPatchFile.FullName, patchedDir + a_curPatchFile.Name);
                                        }
                                        catch (Exception ex)
                                        {
                                            log("Caught an exception while processing op " + curPatchOp.ToString(), EStatusType.eStatusMain, EStatus.eStatusNone);
                                            log("Ex: " + ex.Message, EStatusType.eStatusMain, EStatus.eStatusNone);
                                            throw;
                                        }
                                    }
                                    break;

                            }
                        }
                        else
                        {
                            //  store whatever we need for backups here
                            PatchFilePair newFilePair = new PatchFilePair();
                            // Fields not set by a case below stay empty strings.
                            newFilePair.patchOp = curPatchOp;
                            newFilePair.OriginalFileName = "";
                            newFilePair.PatchedFileName = "";
                            newFilePair.PatchFileName = "";
                            newFilePair.NewFileName = "";

                            string newBackupFile;

                            switch (curPatchOp)
                            {
                                case EPatchOp.ePatchFile:
                                    //  create a copy of the base file unpatched so we can safely remove the delta later.
                                    newBackupFile = baseFilePath + "__new";

                                    // The result is staged as name__new, the suffix
                                    // applyPatchedFile looks for when copying results into the
                                    // base folder.
                                    patchedFile += "__new";
                                    newFilePair.OriginalFileName = baseFilePath;
                                    newFilePair.PatchedFileName = patchedFile;
                                    newFilePair.PatchFileName = a_curPatchFile.FullName;
                                    newFilePair.NewFileName = newBackupFile;

                                    // Copying the base to name__new is tried up to 11 times, 1 s
                                    // apart; disk-full errors are not retried.
                                    int retries = 10;
                                    while (true)
                                    {
                                        try
                                        {
                                            PatchUtilities.safeCopyFile(baseFilePath, newBackupFile);
                                            break;
                                        }
                                        catch (InsufficialDiskSpaceException dspaceExc)
                                        {
                                            throw dspaceExc;
                                        }
                                        catch (Exception ex)
                                        {
                                            PatchBot.log("Caught an exception while copying file.  Exception: " + ex.Message,
                                                EStatusType.eStatusMain, EStatus.eStatusNone);
                                            if (retries > 0)
                                            {
                                                retries--;
                                                PatchBot.log("Going to retry " + retries.ToString() + " more times.",
                                                    EStatusType.eStatusMain, EStatus.eStatusNone);
                                                System.Threading.Thread.Sleep(1000);
                                                continue;
                                            }
                                            else
                                            {
                                                PatchBot.log("Retying didn't fix the problem.  Throwing exception: " + ex.Message,
                                                    EStatusType.eStatusMain, EStatus.eStatusNone);
                                                throw ex;
                                            }
                                        }
                                    }

                                    // The delta is applied to the __new copy, so the installed
                                    // file stays untouched until performPatch swaps it.
                                    applyPatchFile(newBackupFile, patchedFile, a_curPatchFile.FullName);

                                    m_patchFileList.Add(newFilePair);
                                    break;
                                case EPatchOp.eNewFile:
                                    // New files are staged as name__newFile; that suffix doesn't
                                    // end in __new, so applyPatchedFile leaves it and the swap
                                    // step copies it into place.
                                    newBackupFile = patchedFile + "__newFile";
                                    newFilePair.PatchedFileName = a_curPatchFile.FullName;
                                    newFilePair.NewFileName = newBackupFile;
                                    newFilePair.OriginalFileName = baseFilePath;

                                    try
                                    {
                                        PatchUtilities.safeCopyFile(a_curPatchFile.FullName, newBackupFile);
                                    }
                                    catch (Exception e)
                                    {
                                        PatchBot.log("Caught exception while copying new file " + a_curPatchFile.Name,
                                            EStatusType.eStatusMain, EStatus.eStatusNone);
                                        PatchBot.log("Exception: " + e.Message,
                                            EStatusType.eStatusMain, EStatus.eStatusNone);
                                        throw e;
                                    }

                                    m_patchFileList.Add(newFilePair);
                                    break;
                                case EPatchOp.eDeleteFile:
                                case EPatchOp.eDeleteDir:
                                    // The delete marker is copied into the patchedFiles stage so
                                    // applyPatchedFile applies the deletion.
                                    PatchUtilities.safeCopyFile(a_curPatchFile.FullName, patchedDir + a_curPatchFile.Name);
                                    m_patchFileList.Add(newFilePair);
                                    break;
                            }
                        }
                        break;
                    default:
                        throw new Exception(String.Format("Unhandled patch file type - {0}", a_curPatchFile.Name));
                }
            }
            catch (ZipException zex)
            {
                // A zip error inside a pak marks the whole pak, leaves pak mode and throws
                // PakCorruptedException up to applyPakPatch, which stops that pak without failing
                // the patch. Outside a pak the file is marked and the pass continues.
                PatchBot.log("Caught an exception from the zip, archive is likely corrupt.  Adding it to the repair list...",
                    EStatusType.eStatusMain, EStatus.eStatusNone);
                PatchBot.log("Exception: " + zex.Message,
                    EStatusType.eStatusMain, EStatus.eStatusNone);

                if (m_bPatchingPak)
                {
                    m_mismatchedFiles.Add(m_curBasePakName);
                    m_bPatchingPak = false;
                    throw new PakCorruptedException(m_curBasePak + " appears to be corrupted.  Added to the repair list.", zex);
                }
                else
                {
                    string relDirPath = PatchUtilities.getRelDirPath(a_curPatchFile.DirectoryName, getPatchFilesDir());
                    string strippedPatchName = PatchUtilities.stripPatchFileExt(a_curPatchFile.Name);
                    m_mismatchedFiles.Add(relDirPath + strippedPatchName);
                    PatchBot.log(a_curPatchFile.Name + " has been added to the repair list.", EStatusType.eStatusMain, EStatus.eStatusNone);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Caught exception in performPatchOp().", e);
            }
            // Each handled operation, including pak entries, adds its share on top of the last
            // stored progress.
            setMainProgress(m_progressPercent + m_perFileProgressContrib);
        }

        /// <summary>
        /// Mirrors each stage directory into the patchedFiles stage so results have a folder to
        /// land in, including directories holding only markers.
        /// </summary>
        void performDirPatchOp(DirectoryInfo a_curPatchDir)
        {
            try
            {
                string relDirPath = PatchUtilities.getRelDirPath(a_curPatchDir.FullName, getPatchFilesDir());
                string patchedDir = getPatchedFilesDir() + relDirPath;
                Directory.CreateDirectory(patchedDir);
            }
            catch (Exception e)
            {
                throw new Exception("Caught exception in performDirPatchOp().", e);
            }
        }

        string TempFolder
        {
            set { m_tempFolder = value; }
            get { return m_tempFolder; }
        }


        //------------------------------
        //  These functions can be called from the UI thread
        public PatchBot(EPatchType patchType, EPatchTarget patchTarget)
        {
            m_patchFileList = new List<PatchFilePair>();
            m_ePatchType = patchType;
            m_patchTarget = patchTarget;

            OpenLog();
            loadConfig();

            determineBaseParams();
           

            m_downloader.log = new PatchUtil.Downloader.Log(log);
            m_downloader.reportProgress = new PatchUtil.Downloader.ReportProgress(patchFilesDownloadProgress_Full);
            m_downloader.reportProgressComplete = new PatchUtil.Downloader.ReportProgressComplete(downloadComplete);

        }

        ~PatchBot()
        {
        }



        /// <summary>
        /// Reads key=value lines from PatchBot.cfg in the current directory; lines starting with ##
        /// are skipped and a line not splitting into exactly two parts, such as a=b=c, is ignored.
        /// Keys aren't trimmed, so "skipProxy = 1" matches nothing. skipProxy of 1 forces a null
        /// proxy and any other integer clears it; bufferSize sets the downloader buffer in bytes. A
        /// missing file is created holding skipProxy=0.
        /// </summary>
        void loadConfig()
        {
            string configFile = Directory.GetCurrentDirectory() + "\\" + k_configPath;
            log("Config file: " + configFile, EStatusType.eStatusMain, EStatus.eStatusNone);
            if (File.Exists(configFile))
            {
                try
                {
                    string[] fileLines = File.ReadAllLines(configFile);
                    foreach (string fileLine in fileLines)
                    {
                        if (fileLine.StartsWith("##"))
                            continue;
                        var lineComponents = fileLine.Split('=');
                        if (lineComponents.Length == 2)
                        {
                            string key = lineComponents[0];
                            string val = lineComponents[1];
                            if (key == "skipProxy")
                            {
                                try
                                {
                                    var bUseNullProxy = (Convert.ToInt32(val) == 1);
                                    PatchBot.log("Setting null proxy to " + bUseNullProxy, EStatusType.eStatusMain, EStatus.eStatusNone);
                                    m_downloader.ForceNullProxy = bUseNullProxy;
                                }
                                catch (Exception)
                                {
                                    PatchBot.log("Config file has an invalid null proxy value: " + val, EStatusType.eStatusMain, EStatus.eStatusNone);
                                }
                            }
                            if (key == "bufferSize")
                            {
                                try
                                {
                                    var bufferSize = Convert.ToInt32(val);
                                    log("Config file specified a buffer size of " + val + " bytes.", EStatusType.eStatusMain, EStatus.eStatusNone);
                                    m_downloader.BufferSize = bufferSize;
                                }
                                catch (Exception)
                                {
                                    PatchBot.log("Config file specified an invalid buffer size: " + val, EStatusType.eStatusMain, EStatus.eStatusNone);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    PatchBot.log("Error in loadConfig()", EStatusType.eStatusMain, EStatus.eStatusNone);
                    // Errors reading the file itself are logged and rethrown, which fails
                    // construction.
                    throw e;
                    
                }
            }
            else
            {
                File.AppendAllText(configFile, "skipProxy=0");
            }
        }

        /// <summary>
        /// Signals the shared downloader to stop; fetchPatchFilesZip logs a cancel when the
        /// download returns StopDownload.
        /// </summary>
        public static void stopDownload()
        {
            PatchBot.log("Stopping download...", EStatusType.eStatusMain, EStatus.eStatusNone);
            PatchUtil.Downloader.StopDownload();

        }

        public static void abortDownload()
        {
            PatchUtil.Downloader.AbortDownload();

        }

        /// <summary>
        /// Sets the quit flag polled by doInitiation's wait loop, the start of createPatchedFiles
        /// and performPatch, the swap loop, and notifyPatchComplete's window wait; the swap loop
        /// turns it into a rollback.
        /// </summary>
        public static void stopPatchBot()
        {
            PatchUtil.Downloader.StopDownload();
            m_bQuitPatchBot = true;
        }

        void progressChanged(EProgressType a_progType, float a_progressPct)
        {
            if (onProgressChanged != null)
            {
                onProgressChanged(a_progType, a_progressPct);
            }
        }


        public static Int32 getNumPatchesToApply()
        {
            return m_iNumPatchesToApply;
        }

        public static Int32 getCurrentPatchIndex()
        {
            return m_currentPatchIndex;
        }

        /// <summary>
        /// In pak mode the base is the pakPatch\base folder that performPatchOp fills from the open
        /// base pak; otherwise it is the install base folder.
        /// </summary>
        public static string getBaseFilesDir()
        {
            if (!m_bPatchingPak)
            {
                return m_baseVersionDir;
            }

            return getCurTempRootDir() + "base\\";
        }
        /// <summary>
        /// Paths are joined by concatenation, so m_tempFolder needs a trailing separator: C:\T\
        /// gives C:\T\pakPatch\ in pak mode.
        /// </summary>
        private static string getCurTempRootDir()
        {
            string rootTemp = m_tempFolder;

            if (m_bPatchingPak)
            {
                rootTemp += "pakPatch\\";
            }

            return rootTemp;
        }

        private string getPatchFilesDir()
        {
            return getCurTempRootDir() + "patchFiles\\";
        }

        private string getPatchedFilesDir()
        {
            return getCurTempRootDir() + "patchedFiles\\";
        }

        private string getPatchZipPath()
        {
            return m_patchZipPath;
        }

        private void setBaseVersionDir(string a_baseDir)
        {
            m_baseVersionDir = PatchUtilities.endPathWithSlash(a_baseDir);
        }

        private void setPatchZipPath(string a_zipPath)
        {
            //  expected path should either point at a zip (non-pak patch) or at a directory for a temporary pak patch
            m_patchZipPath = a_zipPath;
        }

        /// <summary>
        /// Caps at 100 with no lower bound and stores the value, since per-file steps add to
        /// m_progressPercent.
        /// </summary>
        void setMainProgress(float a_progressPct)
        {
            if (a_progressPct > 100)
            {
                a_progressPct = 100;
            }
            m_progressPercent = a_progressPct;

            progressChanged(EProgressType.eProgressMain, a_progressPct);
        }

        void statusChanged(EStatusType a_statusType, EStatus a_status, string a_message)
        {
            if (onStatusChanged != null)
            {
                onStatusChanged(a_statusType, a_status, a_message);
            }
        }

        /// <summary>
        /// Fires onNotifyPatchComplete and, for the frontend type, polls each second until the host
        /// sets bMainWindowOpen before firing patchProcessComplete. Nothing fires when
        /// onNotifyPatchComplete has no handler, and a quit during the wait skips
        /// patchProcessComplete.
        /// </summary>
        void notifyPatchComplete(string a_message)
        {
            if (onNotifyPatchComplete != null)
            {
                onNotifyPatchComplete(a_message);

                if (m_ePatchType == EPatchType.eFrontend)
                {
                    while (!bMainWindowOpen)
                    {
                        if (m_bQuitPatchBot)
                        {
                            return;
                        }
                        System.Threading.Thread.Sleep(1000);
                    }
                }

                if (patchProcessComplete != null)
                {
                    patchProcessComplete();
                }
            }
        }
        void downloadProgressChanged(float fCurrentBytes, float fTotalBytes)
        {
            if (onDownloadProgressChanged != null)
            {
                onDownloadProgressChanged(fCurrentBytes, fTotalBytes);
            }
        }

        void downloadProgressChanged_Full(float fCurrentBytes, float fTotalBytes, string sRemaining)
        {
            if (onDownloadProgressChanged_Full != null)
            {
                onDownloadProgressChanged_Full(fCurrentBytes, fTotalBytes, sRemaining);
            }
        }

        void downloadComplete()
        {
            if (onDownloadComplete != null)
            {
                onDownloadComplete();
            }
        }

        void hideSubProgress()
        {
            progressChanged(EProgressType.eProgressSub, 0);
            statusChanged(EStatusType.eStatusCurOpLong, EStatus.eStatusNone, "");
            statusChanged(EStatusType.eStatusCurOpShort, EStatus.eStatusNone, "");
        }

        void patchFilesDownloadProgress(float a_fBytesReceived, float a_fBytesTotal, bool bForRepair)
        {
            float totalComponent;
            if (bForRepair)
                totalComponent = 99.9f;
            else
                totalComponent = 50.0f;

            float percent = a_fBytesReceived / a_fBytesTotal * 100;
            float mb = (a_fBytesReceived / 1024.0f / 1024.0f);

            setMainProgress(
                    totalComponent * (percent / 100.0f));
            progressChanged(EProgressType.eProgressSub, percent);

            DateTime now = System.DateTime.Now;

            var timeDiff = now - m_timeAtLastDownloadUpdate;

            var timeinMS = timeDiff.TotalMilliseconds;
            double MBPerSecond = (mb - m_mbReceivedAtLastUpdate) / ((double)timeinMS / 1000);

            downloadProgressChanged(a_fBytesReceived, a_fBytesTotal);

            m_timeAtLastDownloadUpdate = now;
            m_mbReceivedAtLastUpdate = mb;
        }

        /// <summary>
        /// Maps download bytes onto the main bar: 50 points for a patch zip, 99.9 for a repair.
        /// Example: 25 MB of 100 MB is 25%, putting the main bar at 12.5 and the sub bar at 25. A
        /// total of zero makes the float division give Infinity or NaN rather than throw. The time
        /// and megabyte marks are stored for the next call.
        /// </summary>
        void patchFilesDownloadProgress_Full(float a_fBytesReceived, float a_fBytesTotal, bool bForRepair, string sRemaining)
        {
            float totalComponent;
            if (bForRepair)
                totalComponent = 99.9f;
            else
                totalComponent = 50.0f;

            float percent = a_fBytesReceived / a_fBytesTotal * 100;
            float mb = (a_fBytesReceived / 1024.0f / 1024.0f);

            setMainProgress(
                    totalComponent * (percent / 100.0f));
            progressChanged(EProgressType.eProgressSub, percent);

            DateTime now = System.DateTime.Now;

            var timeDiff = now - m_timeAtLastDownloadUpdate;

            var timeinMS = timeDiff.TotalMilliseconds;
            double MBPerSecond = (mb - m_mbReceivedAtLastUpdate) / ((double)timeinMS / 1000);

            downloadProgressChanged_Full(a_fBytesReceived, a_fBytesTotal, sRemaining);

            m_timeAtLastDownloadUpdate = now;
            m_mbReceivedAtLastUpdate = mb;
        }

        /// <summary>
        /// The log goes to PatcherLogs under the bin folder as bootstrap_patcher_log.txt or
        /// frontend_patcher_log.txt; other patch types throw, failing construction. An existing log
        /// is moved to backups with a UTC file-time stamp, so each run starts a new file.
        /// </summary>
        void OpenLog()
        {
            string patchExeName = "";
            switch (m_ePatchType)
            {
                case EPatchType.ePatcher:
                    patchExeName = "bootstrap";
                    break;
                case EPatchType.eFrontend:
                    patchExeName = "frontend";
                    break;
                default:
                    throw new Exception("Unexpected EPatchType in PatchBot()!?");
            }

            string logFile = String.Format("{0}_patcher_log.txt", patchExeName);
            String logFolder = getBin32Folder() + "PatcherLogs\\";
            if (!Directory.Exists(logFolder))
            {
                Directory.CreateDirectory(logFolder);
            }

            String logPath = Path.Combine(logFolder, logFile);

            if (File.Exists(logPath))
            {
                String logBackupFolder = logFolder + "backups\\";
                if (!Directory.Exists(logBackupFolder))
                {
                    Directory.CreateDirectory(logBackupFolder);
                }

                String backupLogFilename = String.Format(patchExeName + "_patcher_log_" +
                    DateTime.Now.ToFileTimeUtc() + ".txt"
                    );

                String logFileBackupPath = Path.Combine(logBackupFolder, backupLogFilename);

                File.Move(logPath, logFileBackupPath);
            }

            m_logFileName = logPath;
            m_bLogOpen = true;
        }

        /// <summary>
        /// Static and silent until OpenLog has set the path. eStatusCurOpLong messages are
        /// throttled by their first word: "Downloading 10%" followed a second later by "Downloading
        /// 11%" drops the second, while a new word or a 2 s gap writes it. eStatusOverall and
        /// eStatusCurOpShort are not written, eStatusFailure adds !!!, and a failed write is
        /// swallowed so it doesn't stop the patch.
        /// </summary>
        public static void log(String a_msg, EStatusType a_statusType = EStatusType.eStatusMain, EStatus a_status = EStatus.eStatusNone)
        {
            //  don't log if the logfile doesn't exist or if we're explicitly not logging
            if ((m_logFileName == "") || (!m_bLogOpen))
            {
                return;
            }

            if (a_statusType == EStatusType.eStatusCurOpLong)
            {
                DateTime now = DateTime.Now;
                var timeDiff = now - m_lastCurOpLogTime;
                Double secs = timeDiff.TotalSeconds;
                string[] msgTokens = a_msg.Split(' ');
                string tag = msgTokens[0];

                if (secs < 2 && tag == m_lastCurOpTag)
                {
                    return;
                }
                else
                {
                    m_lastCurOpLogTime = now;
                    m_lastCurOpTag = tag;
                }
            }

            string logType = "";
            switch (a_statusType)
            {
                case EStatusType.eStatusOverall:
                case EStatusType.eStatusCurOpShort: 
                    return;
                case EStatusType.eStatusMain: logType = "main"; break;
                case EStatusType.eStatusCurPatch: logType = "patch"; break;
                case EStatusType.eStatusCurOpLong: logType = "curop"; break;
                default: throw new Exception("Unexpected EStatusType in log()!?"); 
            }

            string statusSymbol = a_status == EStatus.eStatusFailure ? "!!!" : "";

            DateTime time = DateTime.Now;
            string timeStr = time.ToString();

            string formattedLog = String.Format("{0} - {1} {2} - {3}\r\n", timeStr, logType,statusSymbol, a_msg);

            try
            {
                System.IO.File.AppendAllText(m_logFileName, formattedLog);
            }
            catch
            {
            }
        }


        //-------------------------------
        //  Functions that must be called from UI thread
        public static void startPatching()
        {
            // Only clears the wait flag; doInitiation's polling loop sees it within about a
            // second.
            m_bWaitingToPatch = false;
        }

        //-------------------------------
        //  Private functions
        private void applyPakPatch(String a_basePakPath, String a_patchedPakPath, String a_patchPakPath)
        {
            // Patches a pak archive entry by entry. a_basePakPath is the __new copy made in
            // performPatchOp; its entries are patched through the nested stage under pakPatch and
            // saved back into it, so performPatch later swaps the whole pak in.
            ZipFile patchPak = null;
            try
            {
                m_bPatchingPak = true;

                // Must follow setting m_bPatchingPak, since stage paths only point under pakPatch
                // while it is set.
                createPakPatchTempStage();

                string gameRootDir = getBin32Folder().Replace("Bin32\\", "");
                // The pak name is taken relative to the install root without the __new suffix,
                // e.g. D:\Game\Data\x.pak__new gives Data\x.pak; this is the key used in
                // m_mismatchedFiles.
                string relBasePakPath = a_basePakPath.Replace("__new", "");
                string relDirPath = PatchUtilities.getRelDirPath(Path.GetDirectoryName(relBasePakPath), gameRootDir);
                relDirPath += Path.GetFileName(relBasePakPath);
                m_curBasePakName = relDirPath;

                m_curBasePak = null;
                patchPak = new ZipFile(a_patchPakPath);
                m_curBasePak = new ZipFile(a_basePakPath);

                // Read-only is cleared so Save can rewrite the archive.
                PatchUtilities.stripReadOnly(a_basePakPath);

                patchPak.ExtractProgress += new EventHandler<ExtractProgressEventArgs>(extractPatchZipEventHandler);
                log("Extracting pak file " + Path.GetFileName(a_patchPakPath), EStatusType.eStatusMain, EStatus.eStatusNone);
                string patchDir = getPatchFilesDir();
                try
                {
                    try
                    {
                        patchPak.ExtractAll(patchDir);
                    }
                    catch (Exception e)
                    {
                        int hr = Marshal.GetHRForException(e);
                        if (hr == -2147024784)      //  -2147024784 == 0x80070070, "There is not enough space on the disk."
                        {
                            string driveLetter = Path.GetPathRoot(a_basePakPath);
                            throw new InsufficialDiskSpaceException("Insufficient disk space on " + driveLetter, e);
                        }
                        throw;
                    }
                }
                finally
                {
                    // The patch pak is closed once extracted; only the base pak stays open for the
                    // nested passes.
                    patchPak.Dispose();
                }
                var patchFilesDir = new DirectoryInfo(patchDir);

                try
                {

                    // Nested pass: performPatchOp runs for each extracted entry against the base
                    // entries, building results in the pakPatch patchedFiles stage.
                    PatchUtilities.traverseDirRecursive(
                            patchFilesDir,
                            performPatchOp,
                            performDirPatchOp);
                }
                catch (PakCorruptedException)
                {
                    // Rethrown as is so the outer handler below recognizes it.
                    throw;
                }
                catch(Exception e)
                {
                    throw new Exception("applyPakPatch() failed in traverseDirRecursive while performing patch ops.", e);
                }

                var patchedFilesDir = new DirectoryInfo(getPatchedFilesDir());

                try
                {
                    // In pak mode applyPatchedFile and applyPatchedDir write into the open base
                    // pak rather than onto disk.
                    PatchUtilities.traverseDirRecursive(
                            patchedFilesDir,
                            applyPatchedFile,
                            applyPatchedDir);
                }
                catch(Exception e)
                {
                    throw new Exception("applyPakPatch failed in traverseDirRecursive while applying patch files.", e);
                }


                log("Saving pak file " + Path.GetFileName(a_basePakPath), EStatusType.eStatusMain, EStatus.eStatusNone);

                m_curBasePak.SaveProgress += new EventHandler<SaveProgressEventArgs>(savePatchZipEventHandler);
                try
                {
                    // Pak mode ends only after a successful save; on a disk-full error the drive
                    // of the pak is reported.
                    m_curBasePak.Save();
                    m_curBasePak.Dispose();
                    m_curBasePak = null;

                    m_bPatchingPak = false;
                }
                catch (Exception e)
                {
                    int hr = Marshal.GetHRForException(e);
                    if (hr == -2147024784)      //  -2147024784 == 0x80070070, "There is not enough space on the disk."
                    {
                        string driveLetter = Path.GetPathRoot(a_basePakPath);
                        throw new InsufficialDiskSpaceException("Insufficient disk space on " + driveLetter, e);
                    }
                    throw;
                }
            }
            catch (PakCorruptedException pcex)
            {
                // A corrupt pak is not fatal: its name is already in m_mismatchedFiles and the
                // thrower cleared pak mode, so the patch goes on with the pak queued for repair.
                PatchBot.log("Caught a pak corrupted exception.  File has been added to repair list.", EStatusType.eStatusMain, EStatus.eStatusNone);
                PatchBot.log("Exception: " + pcex.Message, EStatusType.eStatusMain, EStatus.eStatusNone);
                if (m_curBasePak != null)
                {
                    m_curBasePak.Dispose();
                }
            }
            catch (Exception e)
            {
                // Any other failure closes both archives, leaves pak mode so later paths point at
                // the main stage again, and wraps the error.
                if (patchPak != null)
                {
                    patchPak.Dispose();
                }
                if (m_curBasePak != null)
                {
                    m_curBasePak.Dispose();
                }
                m_bPatchingPak = false;
                throw new Exception("Caught an exception in applyPakPatch().", e);
            }
        }

        /// <summary>
        /// Applies one delta: paks other than Bumpers.pak go through applyPakPatch; anything else
        /// goes to the native bdiff_apply_patch, where a non-zero result counts as failure. A
        /// failure is retried up to 10 times, 1 s apart, unless free space on the patch file's
        /// drive is below the base file's size, e.g. 150 MB free for a 200 MB file, which throws
        /// InsufficialDiskSpaceException at once.
        /// </summary>
        private void applyPatchFile(String a_baseFilePath, String a_patchedFilePath, String a_patchFilePath)
        {
            if (PatchUtilities.isPakFile(a_baseFilePath) && !a_baseFilePath.Contains("Bumpers.pak"))
            {
                applyPakPatch(a_baseFilePath, a_patchedFilePath, a_patchFilePath);
                return;
            }
            int retries = 10;
            while (true)
            {
                try
                {
                    PatchUtilities.stripReadOnly(a_baseFilePath);

                    // Perform a patch operation.
                    // Apply &patchFilesDir\<fileName>* to &baseFilesDir\* and store the result in &patchedFilesDir\*. 
                    int patchResult = bdiff_apply_patch(a_baseFilePath, a_patchedFilePath, a_patchFilePath);

                    if (patchResult != 0)
                    {
                        log(String.Format("Error applying patch file to '{0}' - nPatchResult: {1}", a_baseFilePath, patchResult), EStatusType.eStatusMain, EStatus.eStatusNone);
                        //  covers the (pretty bad) case where the base folder is full and the patch fails as a result
                        string rootDir = Path.GetPathRoot(a_patchFilePath);
                        DriveInfo dInfo = new DriveInfo(rootDir);
                        FileInfo curFileInfo = new FileInfo(a_baseFilePath);
                        if (dInfo != null)
                        {
                            if (dInfo.AvailableFreeSpace < curFileInfo.Length)
                            {
                                throw new InsufficialDiskSpaceException("Insufficient free space on drive " + rootDir);
                            }
                        }

                        throw new Exception();
                    }
                }
                catch (InsufficialDiskSpaceException dspaceExc)
                {
                    throw dspaceExc;
                }
                catch (Exception ex)
                {
                    PatchBot.log("Hit an exception while applying the patch.  Exception: " + ex.Message,
                        EStatusType.eStatusMain, EStatus.eStatusNone);
                    if (retries > 0)
                    {
                        retries--;
                        PatchBot.log("Will retry " + retries.ToString() + " more times.",
                            EStatusType.eStatusMain, EStatus.eStatusNone);
                        System.Threading.Thread.Sleep(1000);
                        continue;
                    }
                    throw new Exception("applyPatchFile() failed.", ex);
                }
                break;
            }
        }


        /// <summary>
        /// Writes one staged result into the base. Outside pak mode delete markers remove the
        /// target, __new results are copied over the base folder's __new copy, and other files are
        /// left for the swap; in pak mode markers remove the entry and results replace the entry in
        /// the open base pak. Only top-level files step the bar, using performPatch's 20-point
        /// share.
        /// </summary>
        private void applyPatchedFile(FileInfo a_curPatchedFile)
        {
            if (m_bPatchingPak && m_mismatchedFiles.Contains(m_curBasePakName))
            {
                return;
            }
            if( !m_bPatchingPak)
            {
                m_curPatchFileIndex++;
                PatchBot.log(String.Format("Applying patched file {0} of {1}...", m_curPatchFileIndex, m_numPatchFiles), EStatusType.eStatusMain, EStatus.eStatusNone);
            }

            // A file whose whole name is the delete extension is not applied as a file.
            if (a_curPatchedFile.Name == PatchUtilities.getDeleteFileExt())
                return;
            //  apply the fully-patched file to the base-folder
            try
            {
                var relDirPath = PatchUtilities.getRelDirPath(a_curPatchedFile.DirectoryName, getPatchedFilesDir());
                var relFilePath = relDirPath + a_curPatchedFile.Name;
                var filePath = getBaseFilesDir() + relFilePath;

                if (!m_bPatchingPak)
                {
                    if (m_mismatchedFiles.Contains(relFilePath))
                        return;
                }

                try
                {
                    if (!m_bPatchingPak)
                    {
                        if (PatchUtilities.isDeleteFile(a_curPatchedFile))
                        {
                            // The marker's extension is stripped to get the file to delete; a
                            // target already gone is not an error.
                            filePath = PatchUtilities.stripPatchFileExt(filePath);
                            //  apply deletion
                            if (File.Exists(filePath))
                            {
                                PatchUtilities.safeDeleteFile(filePath);
                            }
                        }
                        else if (a_curPatchedFile.FullName.EndsWith("__new"))
                        {
                            //  copy fully-patched file into base file folder
                            PatchUtilities.safeCopyFile(a_curPatchedFile.FullName, filePath);
                        }
                    }
                    else
                    {
                        if (PatchUtilities.isDeleteFile(a_curPatchedFile))
                        {
                            relFilePath = PatchUtilities.stripPatchFileExt(relFilePath);
                            if (m_curBasePak.ContainsEntry(relFilePath))
                            {
                                m_curBasePak.RemoveEntry(relFilePath);
                            }
                            else
                            {
                                log("Pak file " + m_curBasePakName + " does not contain " + relFilePath + " despite the fact that it was marked for delete.", EStatusType.eStatusMain, EStatus.eStatusNone);
                                if (m_mismatchedFiles.Contains(m_curBasePakName))
                                {
                                    log("This pak file is marked as a mismatch.", EStatusType.eStatusMain, EStatus.eStatusNone);
                                }
                            }
                        }
                        else
                        {
                            // Fully patch the base pak
                            m_curBasePak.UpdateFile(a_curPatchedFile.FullName, relDirPath);
                        }
                    }
                }
                catch (Exception e)
                {
                    throw new Exception("Failed to apply patched file " + filePath, e);
                }
            }
            catch (Exception e)
            {
                // The inner exception is folded into the message text rather than attached as
                // InnerException.
                throw new Exception("Caught exception in applyPatchedFile(): " + e);
            }
            if (!m_bPatchingPak)
            {
                setMainProgress(m_progressPercent + m_perFileProgressContrib);
            }
        }

        /// <summary>
        /// Mirrors one staged directory into the base: a directory tagged for delete is removed
        /// from disk or, in pak mode, all its entries are removed from the base pak; otherwise it
        /// is created, with the pak root (empty relative path) skipped.
        /// </summary>
        private void applyPatchedDir(DirectoryInfo a_curPatchedDir)
        {
            try
            {
                string fileDir = PatchUtilities.getRelDirPath(a_curPatchedDir.FullName, getPatchedFilesDir());
                string dirPath = getBaseFilesDir() + fileDir;

                try
                {
                    if (PatchUtilities.isDirTaggedForDelete(a_curPatchedDir.FullName))
                    {
                        if (!m_bPatchingPak)
                        {
                            //  remove dir
                            if (Directory.Exists(dirPath))
                            {
                                PatchUtilities.safeDeleteDir(dirPath);
                            }
                        }
                        else
                        {
                            m_curBasePak.RemoveSelectedEntries("name = *", fileDir);
                        }
                    }
                    else
                    {
                        if (!m_bPatchingPak)
                        {
                            //  create the dir if it doesn't exist
                            if (!Directory.Exists(dirPath))
                            {
                                Directory.CreateDirectory(dirPath);
                            }
                        }
                        else
                        {
                            if (fileDir != "" && !m_curBasePak.ContainsEntry(fileDir))
                            {
                                m_curBasePak.AddDirectoryByName(fileDir);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    if (!m_bPatchingPak)
                    {
                        PatchBot.log(String.Format("Failed to patch base directory {0}: {1}", dirPath, e.Message), EStatusType.eStatusMain, EStatus.eStatusNone);
                    }
                    throw e;
                }
            }
            catch (Exception e)
            {
                throw new Exception("Caught exception in applyPatchedDir(): " + e);
            }
        }

        /// <summary>
        /// Reads the installed version from the base folder; a negative result becomes 0, which
        /// checkServerPatchInventory treats as needing the ZTN patch. m_iLocalVersion mirrors it
        /// for that check.
        /// </summary>
        void determineBaseVersionNum()
        {
            try
            {
                m_baseVersionNum = PatchUtilities.getVersionFromFile(getBaseFilesDir(), m_ePatchType);
                if (m_baseVersionNum < 0)
                {
                    PatchBot.log("Version could not be determined (likely due to a non-existent version dll).  Assuming version 0.", EStatusType.eStatusMain, EStatus.eStatusNone);
                    m_baseVersionNum = 0;
                }

                m_iLocalVersion = m_baseVersionNum;
                PatchBot.log("Local " + PatchUtilities.getPatchTypeString(m_ePatchType) + " version: " + m_baseVersionNum, EStatusType.eStatusMain, EStatus.eStatusNone);
            }
            catch (Exception e)
            {
                throw new Exception("Error in determineBaseVersionNum().", e);
            }
        }

        /// <summary>
        /// Finds the bin directory from the current directory, takes its parent as the base folder
        /// and the client executable inside the bin directory as the launch path, then reads the
        /// base version. Not finding the bin directory throws and fails construction.
        /// </summary>
        void determineBaseParams()
        {
            //  first, try to start us up from the same directory as the BootstrapPatcher.exe
            string binFolder = Directory.GetCurrentDirectory();

            var binFolderInfo = PatchUtilities.getBinDir(binFolder);
            if (binFolderInfo == null)
            {
                PatchBot.log("Could not locate BinXY dir in " + binFolder, EStatusType.eStatusMain, EStatus.eStatusNone);
                throw new Exception("determineBaseParams failed to find BinXY dir!?");
            }

            setBaseVersionDir(binFolderInfo.Parent.FullName);
            m_launchExePath = PatchUtilities.endPathWithSlash(binFolderInfo.FullName) + "JALTEVOClient.exe";

            determineBaseVersionNum();
        }

        /// <summary>
        /// Returns true when the server's locked_status.txt contains "locked", fetched bypassing
        /// the cache; lock_override.txt in the bin folder skips the check. WebException propagates
        /// to the retry dialog in checkServerPatchInventory.
        /// </summary>
        bool checkForMaintenance()
        {
            var manualOverrideFile = Directory.GetFiles(getBin32Folder(), "lock_override.txt");
            if (manualOverrideFile.Length > 0)
            {
                log("Found the manual override, skipping the maintenance check", EStatusType.eStatusMain, EStatus.eStatusNone);
                return false;
            }

            String statusPath = PatchUtilities.getPatchServerFromFile(getBin32Folder());
            statusPath += "locked_status.txt";

            log("Connecting for maintenance check.", EStatusType.eStatusMain, EStatus.eStatusNone);


            var request = new WebClient();
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
            string status = request.DownloadString(statusPath);

            if (status.Contains("locked"))
                return true;

            return false;
        }


        private bool checkServerPatchInventory()
        {
            log("Checking patch inventory.", EStatusType.eStatusMain, EStatus.eStatusNone);

            bool bRetry = true;
            while (bRetry)
            {
                try
                {
                    if (checkForMaintenance() == true)
                    {
                        CustomTextBox.ShowBox("Unavailable", "The servers are currently undergoing maintenance.  Please try again later.", "Ok");
                        return false;
                    }
                    bRetry = false;
                }
                catch(WebException ex)
                {
                    PatchBot.log("Caught exception in checkServerPatchInventory(): " + ex.Message,
                        EStatusType.eStatusMain, EStatus.eStatusNone);
                    DialogResult messageResult =
                        CustomTextBox.ShowBox(
                            "Connection Error",
                            "There was an error while connecting:\n\n" + ex.Message + "\n\nWould you like to retry?",
                            "Retry",
                            "Cancel"
                            );
                    // Any result other than No leaves bRetry set, so the loop tries the
                    // maintenance check again.
                    if (messageResult == DialogResult.No)
                    {
                        bRetry = false;
                        throw new Exception("Error checking for maintenance.", ex);
                    }
                }
            }


            log("Fetching patch inventory data..", EStatusType.eStatusMain, EStatus.eStatusNone);

            bRetry = true;
            while (bRetry)
            {
                try
                {
                    if( (m_iLocalVersion == 0) && ( m_ePatchType != EPatchType.eUpdateInstaller ))
                    {
                        log("At version 0.  Will apply ZTN patch to get fully updated.", EStatusType.eStatusMain, EStatus.eStatusNone);
                        // force a ZTN's worth of patch
                        switch (m_ePatchType)
                        {
                            case EPatchType.eFrontend:
                                m_patchesToApply.Add("FrontendPatch_ZTN");
                                break;
                            default:
                                throw new Exception("Unknown patch type!!! Enum value=" + m_ePatchType.ToString());
                        }
                        m_iNumPatchesToApply = 1;

                        return true;
                    }

                    // pull inventory file
                    var request = new WebClient();
                    request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
                    string inventory = request.DownloadString(PatchUtilities.getPatchInventoryUriFromFile(m_ePatchType, m_patchTarget, getBin32Folder()));

                    // Blank lines are skipped and queued entries are trimmed, so a trailing
                    // carriage return does not end up in the zip name.
                    string[] inventoryLines = inventory.Split('\n');

                    Int32 maxRemoteVersion = 0;
                    bool bRemoteHasLocalVersion = false;


                    foreach (string invLine in inventoryLines)
                    {
                        if (invLine.Trim().Length == 0)
                            continue;

                        Int32 thisVersion = PatchUtilities.getPatchInvEntryVersion(invLine);
                        if (thisVersion > maxRemoteVersion)
                        {
                            maxRemoteVersion = thisVersion;
                        }
                        // Patches run in the order listed, so the inventory is expected in
                        // ascending version order.
                        if (thisVersion >= m_baseVersionNum)
                        {
                            if (m_baseVersionNum == thisVersion)
                            {
                                bRemoteHasLocalVersion = true;
                            }
                            else
                            {
                                m_patchesToApply.Add(invLine.Trim());
                                m_iNumPatchesToApply++;
                            }
                        }
                    }

                    if ((m_ePatchType == EPatchType.eFrontend) && (bRemoteHasLocalVersion == false))
                    {
                        log("Current version is unlisted, applying ZTN.", EStatusType.eStatusMain, EStatus.eStatusNone);
                        // convert the whole list into a ZTN request!
                        m_iNumPatchesToApply = 1;
                        m_patchesToApply.Clear();
                        m_patchesToApply.Add("FrontendPatch_ZTN");
                        return true;
                    }

                    PatchBot.log("Remote " + PatchUtilities.getPatchTypeString(m_ePatchType) + " version: " + maxRemoteVersion, EStatusType.eStatusMain, EStatus.eStatusNone);
                    m_iRemoteVersion = maxRemoteVersion;

                    return true;
                }
                catch (WebException ex)
                {
                    PatchBot.log("Caught exception in checkServerPatchInventory(): " + ex.Message,
                        EStatusType.eStatusMain, EStatus.eStatusNone);
                    DialogResult messageResult =
                        CustomTextBox.ShowBox(
                            "Connection Error",
                            "There was an error while connecting:\n\n" + ex.Message + "\n\nWould you like to retry?",
                            "Retry",
                            "Cancel"
                            );
                    if (messageResult == DialogResult.No)
                    {
                        bRetry = false;
                        throw new Exception("Error checking for inventory.", ex);
                    }
                    continue;
                }
            }

            return false;
        }

        /// <summary>
        /// The guard matters because getCurTempRootDir only points under pakPatch while
        /// m_bPatchingPak is set; without it EmptyTempFolder would clear the main stage. An
        /// existing pakPatch root is emptied of directories and loose non-zip files, a missing one
        /// is created, and patchedFiles is recreated.
        /// </summary>
        void createPakPatchTempStage()
        {
            if (!m_bPatchingPak)
            {
                throw new Exception("Pak path magic will fail if m_bPatchingPak unset for createTempPakPatchStage()!");
            }

            string rootDir = getCurTempRootDir();

            if (Directory.Exists(rootDir))
            {
                EmptyTempFolder(false);
            }
            else
            {
                Directory.CreateDirectory(rootDir);
            }
            Directory.CreateDirectory(getPatchedFilesDir());
        }


        /// <summary>
        /// Empties the patchFiles and patchedFiles stages before each patch, trying each a second
        /// time after 1 s, and creates them if missing. A directory vanishing midway is ignored.
        /// </summary>
        void preparePatchStage()
        {
            try
            {
                if (Directory.Exists(getPatchFilesDir()))
                {
                    try
                    {
                        PatchUtilities.emptyDir(getPatchFilesDir(), false);
                    }
                    catch (Exception e)
                    {
                        log("Error in preparePatchStage() - caught exception calling emptyDir(getPatchFilesDir()): " + e.Message, EStatusType.eStatusMain, EStatus.eStatusNone);
                        log("Retying...", EStatusType.eStatusMain, EStatus.eStatusNone);
                        System.Threading.Thread.Sleep(1000);
                        try
                        {
                            PatchUtilities.emptyDir(getPatchFilesDir(), false);
                        }
                        catch (Exception e2)
                        {
                            log("Retrying failed - " + e2.Message, EStatusType.eStatusMain, EStatus.eStatusNone);
                            throw new Exception("preparePatchStage() failed to empty temp dir.", e2);
                        }
                    }
                }
                if (Directory.Exists(getPatchedFilesDir()))
                {
                    try
                    {
                        PatchUtilities.emptyDir(getPatchedFilesDir(), false);
                    }
                    catch (Exception e)
                    {
                        log("Error in preparePatchStage() - caught exception calling emptyDir(getPatchedFilesDir()): " + e.Message, EStatusType.eStatusMain, EStatus.eStatusNone);
                        log("Retying...", EStatusType.eStatusMain, EStatus.eStatusNone);
                        System.Threading.Thread.Sleep(1000);
                        try
                        {
                            PatchUtilities.emptyDir(getPatchedFilesDir(), false);
                        }
                        catch (Exception e2)
                        {
                            log("Retrying failed - " + e2.Message, EStatusType.eStatusMain, EStatus.eStatusNone);
                            throw new Exception("preparePatchStage() failed to get temp dir.", e2);
                        }
                    }
                }
            }
            catch (DirectoryNotFoundException) { }

            if (!Directory.Exists(getPatchFilesDir()))
            {
                Directory.CreateDirectory(getPatchFilesDir());
            }
            if (!Directory.Exists(getPatchedFilesDir()))
            {
                Directory.CreateDirectory(getPatchedFilesDir());
            }
        }

        /// <summary>
        /// Deletes every subdirectory of the current temp root and its loose files, trying each
        /// once more after 1 s and letting a second failure propagate. With a_bDeleteZip false,
        /// .zip files and names ending in _temp, in any case, are kept; true deletes every file.
        /// </summary>
        private void EmptyTempFolder(bool a_bDeleteZip = false)
        {
            String[] baseModDirs = Directory.GetDirectories(getCurTempRootDir());

            foreach (String dir in baseModDirs)
            {
                try
                {
                    Directory.Delete(dir, true);
                }
                catch (Exception ex)
                {
                    log("Failed to delete the directory " + dir + "!  Giving it one more go...", EStatusType.eStatusMain, EStatus.eStatusNone);
                    log("Here's the exception, btw: " + ex.Message, EStatusType.eStatusMain, EStatus.eStatusNone);
                    System.Threading.Thread.Sleep(1000);
                    Directory.Delete(dir, true);
                }

            }

            String[] files = Directory.GetFiles(getCurTempRootDir());
            foreach (String file in files)
            {
                if (!a_bDeleteZip)
                {
                    if (!file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!file.EndsWith("_temp", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                PatchUtilities.safeDeleteFile(file);
                            }
                            catch (Exception ex)
                            {
                                log("Failed to delete the file " + file + "!  Giving it one more go...", EStatusType.eStatusMain, EStatus.eStatusNone);
                                log("Here's the exception, btw: " + ex.Message, EStatusType.eStatusMain, EStatus.eStatusNone);
                                System.Threading.Thread.Sleep(1000);
                                PatchUtilities.safeDeleteFile(file);
                            }
                        }
                    }
                }
                else
                {
                    try
                    {
                        PatchUtilities.safeDeleteFile(file);
                    }
                    catch (Exception ex)
                    {
                        log("Failed to delete the file " + file + "!  Giving it one more go...", EStatusType.eStatusMain, EStatus.eStatusNone);
                        log("Here's the exception, btw: " + ex.Message, EStatusType.eStatusMain, EStatus.eStatusNone);
                        System.Threading.Thread.Sleep(1000);
                        PatchUtilities.safeDeleteFile(file);
                    }
                }
            }

        }


        /// <summary>
        /// Case-insensitive substring match of the full path against a fixed list of executable and
        /// library names, including the zip library and the native delta library used here; e.g.
        /// C:\G\Bin32\Ionic.Zip.dll matches. Matching files are installed through the sentinel
        /// restart in performPatch.
        /// </summary>
        private bool RequiresSentinelProcessing(String filePath)
        {
            String checkFile = filePath.ToLower();
            //  for debugging, this is a little nicer than "if(xx == yy || xx == zz)"
            if( checkFile.Contains( "bdiff_utils.dll" )  
                || checkFile.Contains( "bootstrappatcher.exe" )  
                || checkFile.Contains( "mechwarrioronline.exe" )  
                || checkFile.Contains( "ionic.zip.dll" )  
                || checkFile.Contains( "patchbot.dll" )  
                || checkFile.Contains( "patchutil.dll" ))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only after-entry events update the sub bar. Convert.ToInt32 rounds halves to even, so 1
        /// of 8 entries (12.5) shows 12 and 3 of 8 (37.5) shows 38.
        /// </summary>
        private void extractPatchZipEventHandler(object a_sender, ExtractProgressEventArgs a_eventArgs)
        {
            // check for event type.  We just want updates to zip progress.
            if (a_eventArgs.EventType != ZipProgressEventType.Extracting_AfterExtractEntry)
            {
                return;
            }
            int entriesExtracted = a_eventArgs.EntriesExtracted;
            int entriesTotal = a_eventArgs.EntriesTotal;
            int ctrlUpdate = Convert.ToInt32(((float)entriesExtracted / (float)entriesTotal) * 100);
            progressChanged(EProgressType.eProgressSub, ctrlUpdate);
        }

        /// <summary>
        /// Same per-entry percentage as the extract handler, taken from save events while the base
        /// pak is rewritten.
        /// </summary>
        private void savePatchZipEventHandler(object a_sender, SaveProgressEventArgs a_eventArgs)
        {
            // check for event type.  We just want updates to zip progress.
            if (a_eventArgs.EventType != ZipProgressEventType.Saving_AfterWriteEntry)
            {
                return;
            }
            int entriesSaved = a_eventArgs.EntriesSaved;
            int entriesTotal = a_eventArgs.EntriesTotal;
            int ctrlUpdate = Convert.ToInt32(((float)entriesSaved / (float)entriesTotal) * 100);
            progressChanged(EProgressType.eProgressSub, ctrlUpdate);
        }

        /// <summary>
        /// Despite the name, this is the current directory at first call, cached with a trailing
        /// backslash; later changes to the current directory are not seen.
        /// </summary>
        private string getBin32Folder()
        {
            if (m_bin32Folder == "")
            {
                m_bin32Folder = Directory.GetCurrentDirectory();
                if (!m_bin32Folder.EndsWith("\\")) m_bin32Folder += "\\";
            }
            return m_bin32Folder;
        }

        /// <summary>
        /// Starts the client path found by determineBaseParams with the argument flowthru and
        /// returns its process handle; since the path is static, a PatchBot must have been
        /// constructed first. Failures are rethrown with the path in the message.
        /// </summary>
        public static IntPtr launchExe()
        {
            log("Attempting to start game client...", EStatusType.eStatusMain, EStatus.eStatusNone);
            try
            {
                Process myProcess = null;
                myProcess = new Process();
                myProcess.StartInfo.FileName = m_launchExePath;
                myProcess.StartInfo.Arguments = "flowthru";
                myProcess.Start();
                return myProcess.Handle;
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("Failed to launch {0} - {1}", m_launchExePath, ex.Message), ex);
            }
        }

        //--------------------
        //  DLL importing scary stuff.
        //  This import is used to access the BinDelta library
        [DllImport("bdiff_utils.dll", EntryPoint = "bdiff_apply_patch", CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 bdiff_apply_patch(String oldfile, String newfile, String patchfile);

        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(String lpFileName);
        //-----------

        private const double k_millisPerUpdate = 1500d;
        private const string k_configPath = "PatchBot.cfg";

        private String m_patchZipPath;
        /// <summary>
        /// Last value set through setMainProgress; per-file steps build on it.
        /// </summary>
        private Single m_progressPercent;

        private Int32 m_numPatchFiles;
        private Int32 m_curPatchFileIndex;
        private Int32 m_numPatchFilesInclPakContents;
        /// <summary>
        /// Main-bar points per operation: 35 spread over all operations by createPatchedFiles, 20
        /// over staged files by performPatch.
        /// </summary>
        private Single m_perFileProgressContrib;

        private DateTime m_timeAtLastDownloadUpdate;
        private double m_mbReceivedAtLastUpdate;

        /// <summary>
        /// Switches every stage getter between the main temp stage and the pakPatch stage; set and
        /// cleared by applyPakPatch, also cleared when a pak entry's zip fails.
        /// </summary>
        private static bool m_bPatchingPak = false;
        /// <summary>
        /// -1 until determineBaseParams reads the version; inventory entries at or above it are
        /// considered.
        /// </summary>
        private int m_baseVersionNum = -1;
        private List<string> m_patchesToApply = new List<string>();
        private string m_bin32Folder = "";
        /// <summary>
        /// Relative paths and pak names that failed hash or existence checks during this run; later
        /// steps skip them and they are re-downloaded once the last patch is done.
        /// </summary>
        private List<string> m_mismatchedFiles = new List<string>();
        /// <summary>
        /// Open only during applyPakPatch; performPatchOp extracts base entries from it and
        /// applyPatchedFile writes results into it.
        /// </summary>
        private ZipFile m_curBasePak;
        private string m_curBasePakName;
        /// <summary>
        /// Swap list for the current patch, cleared by beginPatch and filled by performPatchOp in
        /// traversal order.
        /// </summary>
        private List<PatchFilePair> m_patchFileList;

        private static String m_lastCurOpTag = "";

        public static bool bMainWindowOpen = false;
        public static bool m_bIsPatching = false;
        /// <summary>
        /// Starts true so the run waits for startPatching.
        /// </summary>
        private static bool m_bWaitingToPatch = true;
        private static bool m_bQuitPatchBot = false;
        public static bool m_bReadyToQuit = false;
        /// <summary>
        /// -1 until doInitiation starts patching; then the 0-based index of the patch being
        /// applied.
        /// </summary>
        private static Int32 m_currentPatchIndex = -1;
        private static Int32 m_iLocalVersion = 0;
        private static Int32 m_iRemoteVersion = 0;
        public static Int32 m_iPacketSize = 4096;
        private static Int32 m_iNumPatchesToApply = 0;
        /// <summary>
        /// One downloader shared by all instances; the constructor rewires its callbacks.
        /// </summary>
        private static PatchUtil.Downloader m_downloader = new PatchUtil.Downloader();
        private static String m_logFileName = "";
        private static bool m_bLogOpen = false;
        private static DateTime m_lastCurOpLogTime = new DateTime(1, 1, 1);    //  done deliberately so it's really old initially

        //  assigned by ctor or on first call to getter for each
        private static String m_baseVersionDir;
        /// <summary>
        /// Set by doInitiation before the first patch and read by every stage getter.
        /// </summary>
        private static String m_tempFolder = "";
        private static EPatchType m_ePatchType;
        private static EPatchTarget m_patchTarget;

        private static String m_launchExePath;

        /// <summary>
        /// Handlers run on the thread that called initiatePatchProcess; most are invoked through
        /// null-checked wrappers.
        /// </summary>
        public OnProgressChanged onProgressChanged;
        public OnStatusChanged onStatusChanged;
        public OnNotifyPatchComplete onNotifyPatchComplete;
        public OnReadyToPatch onReadyToPatch;
        public OnDownloadProgressChanged onDownloadProgressChanged;
        public OnDownloadComplete onDownloadComplete;
        public OnQuitRequired onQuitRequired;
        public OnDownloadProgressChanged_Full onDownloadProgressChanged_Full =null;
        public PatchProcessComplete patchProcessComplete;
    }
}
