using System;
using System.IO;
using System.Threading;
using System.Diagnostics;

namespace BootstrapSentinel
{
    class Sentinel
    {
        private const string k_patcherLogName = "\\PatcherLogs\\bootstrap_patcher_log.txt";

        static void Main(string[] args)
        {
            try
            {
                SwapOutFiles();
            }
            catch (Exception e)
            {
                // Any failure is logged only; the game is not restarted in that case.
                log("Error swapping files!");
                log("Exception: " + e.Message);
            }
        }

        // New files are named *__sentinel; each one replaces the file of the same name without that suffix
        private static void SwapOutFiles()
        {
            var launchTarget = Directory.GetCurrentDirectory() + "\\MechWarriorOnline.exe";
            // Only the current directory is searched, so the sentinel must be started with the
            // game folder as its working directory.
            var filesToSwap = Directory.GetFiles(Directory.GetCurrentDirectory(), "*__sentinel");

            log("Starting sentinel, found " + filesToSwap.Length + " files to swap.");
            //Simple sleep to ensure the parent executable has quit.
            System.Threading.Thread.Sleep(1000);

            foreach (var sentinelFileName in filesToSwap)
            {
                // strip sentinel extension
                var fileName = sentinelFileName.Substring(0, sentinelFileName.Length - "__sentinel".Length);

                // build backup name
                var oldFileName = fileName + "__old";

                Console.WriteLine("Swapping " + fileName);
                // If the file is in use then we need to try a few times.
                int i = 10;
                // Each pass waits 500 ms, so a file held open is retried up to 10 times, about 5
                // seconds, before giving up.
                for (; IsFileLocked(fileName) && i > 0; i--)
                {
                    log("File " + fileName + " is in use, trying " + i + " more times.");
                    System.Threading.Thread.Sleep(500);
                }

                // The loop can end with i at 0 even when the last wait freed the file, so the lock
                // is checked once more before failing.
                if (i == 0 && IsFileLocked(fileName))
                {
                    log("The file " + fileName + " is still in use.");
                    throw new Exception(String.Format("The file {0} is still in use.", fileName));
                }

                log("Swapping " + fileName);

                // copy current to backup (safeCopy in case destination file is locked)
                safeCopyFile(fileName, oldFileName);

                // copy new file to current loc
                safeCopyFile(sentinelFileName, fileName);

                // now delete the sentinel file using safeDelete
                safeDeleteFile(sentinelFileName);
            }

            // All the files are swapped.  Now we can restart the game.
            var backups = Directory.GetFiles(Directory.GetCurrentDirectory(), "*__old");

            foreach (var backupFileName in backups)
            {
                safeDeleteFile(backupFileName);
            }

            var myProcess = new Process();
            myProcess.StartInfo.FileName = launchTarget;
            myProcess.StartInfo.WorkingDirectory = Directory.GetCurrentDirectory();
            myProcess.Start();
        }

        public static void log(string logEntry)
        {
            var fileName = Directory.GetCurrentDirectory() + k_patcherLogName;
            // AppendAllText creates the log if needed but throws if the PatcherLogs folder is
            // missing.
            File.AppendAllText(fileName, "Sentinel: " + logEntry + "\r\n");
        }

        /// <summary>
        /// File is locked if it exists and cannot be opened
        /// </summary>
        /// <param name="fileName">name of the file to check</param>
        protected static bool IsFileLocked(string fileName)
        {
            FileInfo file = new FileInfo(fileName);

            if (!file.Exists)
            {
                return false;
            }

            try
            {
                // Opening for writing fails while the file is open elsewhere. A read-only file is
                // only opened for reading, since the copy below clears that attribute itself.
                using (new FileStream(fileName, FileMode.OpenOrCreate, file.IsReadOnly ? FileAccess.Read : FileAccess.ReadWrite)) { }
            }
            catch
            {
                return true;
            }
            return false;
        }

        private static void safeCopyFile(string sourcePath, string destPath)
        {
            try
            {
                File.Copy(sourcePath, destPath, true);
            }
            catch
            {
                // if locked because its read only then unlock the file, set it back at the end
                if (File.Exists(destPath))
                {
                    // The original attributes are kept so the destination is restored, read-only
                    // included, after the retried copy.
                    var attributesForReset = File.GetAttributes(destPath);
                    const FileAttributes NotReadOnly = ~System.IO.FileAttributes.ReadOnly;

                    if ((File.GetAttributes(destPath) & System.IO.FileAttributes.ReadOnly) == System.IO.FileAttributes.ReadOnly)
                    {
                        File.SetAttributes(destPath, attributesForReset & NotReadOnly); // Removing ReadOnly
                    }

                    // If this second copy throws, the exception escapes and the attributes are not
                    // restored.
                    File.Copy(sourcePath, destPath, true);

                    File.SetAttributes(destPath, attributesForReset);
                }
                else if (File.Exists(sourcePath))
                {
                    // Nothing is there to retry over; a missing source only means there is no backup to make.
                    throw;
                }
            }
        }

        private static void safeDeleteFile(string filePath)
        {
            try
            {
                File.Delete(filePath);
            }
            catch
            {
                // Any delete failure, not only read-only, ends up here; a second failure
                // propagates to the caller.
                var attributesForReset = File.GetAttributes(filePath);
                const FileAttributes NotReadOnly = ~System.IO.FileAttributes.ReadOnly;

                if ((File.GetAttributes(filePath) & System.IO.FileAttributes.ReadOnly) == System.IO.FileAttributes.ReadOnly)
                {
                    File.SetAttributes(filePath, attributesForReset & NotReadOnly); // Removing ReadOnly
                }
                
                File.Delete(filePath);
            }
        }
    }
}
