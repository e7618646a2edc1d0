/*
 * Static helpers for a patching client. They pick and remember a per-target temporary folder in
 * the current user's registry, and build patch-server URIs and inventory file names from target
 * and type enums. They also read the installed target and version from small assemblies loaded out
 * of the game's bin directory, and classify patch files by extension. File-system helpers walk
 * directory trees depth-first, and delete or copy files, retrying once with the read-only flag
 * cleared. The only shared state is one static MD5 hasher used by CreateMD5Hash.
 */
namespace PatchUtil
{
    using Microsoft.Win32;
    using System;
    using System.Drawing;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text;
    using System.Windows.Forms;

    public class PatchUtilities
    {
        /// <summary>
        /// Shared by every CreateMD5Hash call rather than created per call.
        /// </summary>
        private static MD5CryptoServiceProvider m_cryptoService = new MD5CryptoServiceProvider();

        /// <summary>
        /// Private overload with the TraversalFileOpFunc signature, so emptyDir can pass it to
        /// traverseDirRecursive.
        /// </summary>
        private static void safeDeleteFile(FileInfo a_curFile)
        {
            safeDeleteFile(a_curFile.FullName);
        }

        public PatchUtilities()
        {
        }

        /// <summary>
        /// Returns the patcher's temporary folder for a target, stored as the TEMPFOLDER value
        /// under a per-target subkey of the current user's registry. The user is asked for a folder
        /// when the key or value is missing, empty or unreadable, or when a_bReset is set. The
        /// choice is saved back and the folder is created. Errors are shown in a box and swallowed,
        /// so the result can be an empty string when nothing was read or chosen.
        /// </summary>
        public static string checkTempDirectory(EPatchTarget patchTarget, bool a_bReset = false)
        {
            // The subkey name ends with the target's display string (e.g. eLiveStage adds
            // "Stage"), so each target keeps its own folder.
            string keyName = @"SOFTWARE\Piranha Games\MechWarrior Online\" + getPatchTargetString(patchTarget);
            RegistryKey currentUser = Registry.CurrentUser;
            string valueName = "TEMPFOLDER";
            string tempFolder = "";
            RegistryKey key = currentUser.OpenSubKey(keyName);
            bool bAskForFolder = false;
            // A missing key means no folder was ever saved for this target.
            if (key == null)
            {
                bAskForFolder = true;
            }
            else
            {
                try
                {
                    if (key.GetValue(valueName) == null)
                    {
                        bAskForFolder = true;
                    }
                    else
                    {
                        // The value is cast to string; a value of another registry type throws,
                        // and the catch below then also asks the user.
                        string storedFolder = (string) key.GetValue(valueName);
                        if (storedFolder == "")
                        {
                            bAskForFolder = true;
                        }
                        else
                        {
                            tempFolder = storedFolder;
                        }
                    }
                }
                catch (Exception exception)
                {
                    CustomTextBox.ShowBox("Error", exception.Message, "Ok");
                    bAskForFolder = true;
                }
                // Closed after the try/catch, so the key is released whether or not the read
                // failed.
                key.Close();
            }
            // a_bReset forces the prompt even when a stored folder was read, and the stored value
            // is then overwritten.
            if (bAskForFolder || a_bReset)
            {
                try
                {
                    // Default is two levels above the process's current directory plus the update
                    // folder, e.g. current directory C:\G\Bin32\x gives C:\G\JALTEVOUpdate\.
                    string path = Path.GetFullPath(Directory.GetCurrentDirectory() + @"\..\..\JALTEVOUpdate\");
                    string text = "In order to patch the game, the patcher must download files and do temporary work in the following folder:\n\n" + path + "\n\nWould you like to use this location or set a custom folder?\n(This value can be changed later within the patcher)";
                    // A Yes result opens the folder browser; any other result keeps the default.
                    if (CustomTextBox.ShowBox("Temp Patcher Folder", text, "Set Custom", "Use Default") == DialogResult.Yes)
                    {
                        FolderBrowserDialog dialog = new FolderBrowserDialog {
                            ShowNewFolderButton = true
                        };
                        // The default is preselected only when it already exists.
                        if (Directory.Exists(path))
                        {
                            dialog.SelectedPath = path;
                        }
                        if (dialog.ShowDialog() == DialogResult.OK)
                        {
                            string selectedPath = dialog.SelectedPath;
                            // Normalises the choice to end with a separator and the update folder
                            // name, e.g. D:\Games becomes D:\Games\JALTEVOUpdate\, while
                            // D:\Games\JALTEVOUpdate becomes D:\Games\JALTEVOUpdate\ without a
                            // second suffix.
                            if (!selectedPath.EndsWith(@"\"))
                            {
                                selectedPath = selectedPath + @"\";
                            }
                            if (!selectedPath.EndsWith(@"JALTEVOUpdate\"))
                            {
                                selectedPath = selectedPath + @"JALTEVOUpdate\";
                            }
                            tempFolder = selectedPath;
                        }
                        else
                        {
                            // Cancelling the browser falls back to the default instead of leaving
                            // the folder unset.
                            CustomTextBox.ShowBox("Using default location.");
                            tempFolder = path;
                        }
                    }
                    else
                    {
                        tempFolder = path;
                    }
                    // CreateSubKey opens or creates the key, so saving also works on a first run.
                    // The value is saved before the directory is created.
                    key = currentUser.CreateSubKey(keyName);
                    key.SetValue(valueName, tempFolder);
                    key.Close();
                    if (!Directory.Exists(tempFolder))
                    {
                        Directory.CreateDirectory(tempFolder);
                    }
                }
                catch (Exception exception)
                {
                    CustomTextBox.ShowBox("Error", exception.Message, "Ok");
                }
            }
            // Collapses doubled backslashes from joined paths, e.g. C:\G\\JALTEVOUpdate\ becomes
            // C:\G\JALTEVOUpdate\; stored values are collapsed as well as fresh ones.
            if (tempFolder.Contains(@"\\"))
            {
                tempFolder = tempFolder.Replace(@"\\", @"\");
            }
            return tempFolder;
        }

        /// <summary>
        /// Hashes the whole file with the shared MD5 hasher and returns the 16-byte digest as 32
        /// lowercase hex characters, two per byte, e.g. byte 0x0A gives "0a".
        /// </summary>
        public static string CreateMD5Hash(string a_srcFilePath)
        {
            FileStream inputStream = File.OpenRead(a_srcFilePath);
            byte[] buffer = m_cryptoService.ComputeHash(inputStream);
            inputStream.Close();
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < buffer.Length; i++)
            {
                builder.Append(buffer[i].ToString("x2").ToLower());
            }
            return builder.ToString();
        }

        public static void SendTelemetryEvent(ETelemetryEvent tEvent)
        {
        }

        /// <summary>
        /// Walks a tree depth-first in post-order: every subdirectory is processed completely
        /// before a_dirFunc runs on its parent, and then the parent's own files go to a_fileFunc.
        /// Either delegate may be null. Any exception stops the walk and reaches the caller.
        /// </summary>
        public static void traverseDirRecursive(DirectoryInfo a_diStartDir, TraversalFileOpFunc a_fileFunc, TraversalDirOpFunc a_dirFunc)
        {
            try
            {
                foreach (DirectoryInfo subDir in a_diStartDir.GetDirectories())
                {
                    traverseDirRecursive(subDir, a_fileFunc, a_dirFunc);
                }
                if (a_dirFunc != null)
                {
                    a_dirFunc(a_diStartDir);
                }
                // Existence is checked again because a_dirFunc may have deleted this directory, in
                // which case its files are skipped.
                if (Directory.Exists(a_diStartDir.FullName) && (a_fileFunc != null))
                {
                    foreach (FileInfo file in a_diStartDir.GetFiles())
                    {
                        a_fileFunc(file);
                    }
                }
            }
            catch (PakCorruptedException exception)
            {
                throw exception;
            }
            catch (Exception exception)
            {
                throw exception;
            }
        }

        /// <summary>
        /// Appends the platform separator unless it is already the last character, e.g. C:\a
        /// becomes C:\a\ on Windows. An empty string comes back unchanged, since LastIndexOf gives
        /// -1 and Length - 1 is also -1.
        /// </summary>
        public static string endPathWithSlash(string a_path)
        {
            if (a_path.LastIndexOf(Path.DirectorySeparatorChar) != (a_path.Length - 1))
            {
                a_path = a_path + Path.DirectorySeparatorChar;
            }
            return a_path;
        }

        /// <summary>
        /// Makes a_dirPath exist and be empty while keeping the directory itself. A missing
        /// directory is created. Otherwise every file in the tree is deleted first, then each
        /// immediate subdirectory is removed recursively.
        /// </summary>
        public static void emptyDir(string a_dirPath, bool a_skipZip = false)
        {
            try
            {
                if (!Directory.Exists(a_dirPath))
                {
                    Directory.CreateDirectory(a_dirPath);
                }
                else
                {
                    DirectoryInfo startDir = new DirectoryInfo(a_dirPath);
                    try
                    {
                        // No directory delegate is passed, so this pass deletes only files,
                        // including those in the top directory; a failure is rethrown with the
                        // directory path in its message.
                        traverseDirRecursive(startDir, new TraversalFileOpFunc(PatchUtilities.safeDeleteFile), null);
                    }
                    catch (Exception exception)
                    {
                        throw new Exception(string.Format("Failed to empty dir {0} - {1}!", a_dirPath, exception.Message));
                    }
                    // Only direct children are listed; safeDeleteDir removes each one with
                    // everything below it.
                    foreach (DirectoryInfo directory in startDir.GetDirectories())
                    {
                        safeDeleteDir(directory);
                    }
                }
            }
            catch (Exception exception)
            {
                throw exception;
            }
        }

        /// <summary>
        /// The same string marks one file for deletion when used as its extension, and a whole
        /// directory when it is a file's complete name (see isDeleteFile and isDeleteDir).
        /// </summary>
        public static string getDeleteFileExt()
        {
            return ".delete";
        }

        /// <summary>
        /// Builds a Region covering every pixel whose colour differs from transparencyKey by more
        /// than tolerance in any of A, R, G or B. Each row adds one 1-pixel-high rectangle per run
        /// of such pixels. The bitmap is locked read-only as 32-bit ARGB and unlocked before the
        /// region is returned.
        /// </summary>
        public static unsafe Region getRegionFast(Bitmap bitmap, Color transparencyKey, int tolerance)
        {
            GraphicsUnit unit = GraphicsUnit.Pixel;
            RectangleF bounds = bitmap.GetBounds(ref unit);
            Rectangle rect = new Rectangle((int) bounds.Left, (int) bounds.Top, (int) bounds.Width, (int) bounds.Height);
            int height = (int)bounds.Height;
            int width = (int) bounds.Width;
            // A tolerance of zero or less becomes 1, so a pixel within 1 of the key in every
            // channel still counts as transparent.
            if (tolerance <= 0)
            {
                tolerance = 1;
            }
            // Requesting Format32bppArgb lets every pixel be read as one uint through the pointer,
            // whatever the bitmap's own format.
            System.Drawing.Imaging.BitmapData bitmapdata = bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr scan0 = bitmapdata.Scan0;
            uint* pixel = (uint *) scan0.ToPointer();
            System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
            for (int y = 0; y < height; y++)
            {
                uint* rowStart = pixel;
                int x = 0;
                // Example, width 5 with pixels [key, A, B, key, C]: x=0 matches and is skipped;
                // the run from x=1 stops at x=3 and adds (1, y, 2, 1); x moves to 4, whose run
                // adds (4, y, 1, 1).
                while (x < width)
                {
                    if (!colorsMatch(pixel, transparencyKey, tolerance))
                    {
                        int runStart = x;
                        while ((x < width) && !colorsMatch(pixel, transparencyKey, tolerance))
                        {
                            x++;
                            pixel++;
                        }
                        path.AddRectangle(new Rectangle(runStart, y, x - runStart, 1));
                    }
                    // Steps past the pixel that ended the run; that pixel either matches the key
                    // and needs no rectangle, or lies past the row end, where x > width ends the
                    // loop.
                    x++;
                    pixel++;
                }
                // Moves to the next row from the saved row start by Stride bytes, not by width
                // pixels, because rows may be padded.
                pixel = (uint*) (((byte*) rowStart) + bitmapdata.Stride);
            }
            Region region = new Region(path);
            path.Dispose();
            bitmap.UnlockBits(bitmapdata);
            return region;
        }

        public static string getHashFileExt()
        {
            return ".hash";
        }

        public static string getManifestFileExt() => 
            ".manifest";

        public static string getNewFileExt() => 
            ".newfile";

        /// <summary>
        /// Classifies a patch-folder file by name; the first test that matches wins. Order matters
        /// for a file named exactly ".delete": its Extension is ".delete", but isDeleteFile rejects
        /// it because the name is no longer than the extension, so it becomes eDeleteDir. Anything
        /// unmatched is eInvalidPatchFile.
        /// </summary>
        public static EPatchOp getPatchOp(FileInfo a_file)
        {
            if (isNewFile(a_file))
            {
                return EPatchOp.eNewFile;
            }
            if (isDeleteFile(a_file))
            {
                return EPatchOp.eDeleteFile;
            }
            if (isDeleteDir(a_file))
            {
                return EPatchOp.eDeleteDir;
            }
            if (isPatchFile(a_file))
            {
                return EPatchOp.ePatchFile;
            }
            if (isHashFile(a_file))
            {
                return EPatchOp.eHashFile;
            }
            if (isManifestFile(a_file))
            {
                return EPatchOp.eManifestFile;
            }
            return EPatchOp.eInvalidPatchFile;
        }

        public static string getPatchFileExt()
        {
            return ".patch";
        }

        /// <summary>
        /// e.g. eFrontend gives "FrontendPatchInventory.txt" and ePatcher gives
        /// "PatcherPatchInventory.txt"; any other value leaves the prefix empty and gives
        /// "PatchInventory.txt".
        /// </summary>
        public static string getPatchInventoryFileName(EPatchType a_patchType)
        {
            string name = "";
            switch (a_patchType)
            {
                case EPatchType.eFrontend:
                    name = "Frontend";
                    break;

                case EPatchType.ePatcher:
                    name = "Patcher";
                    break;
            }
            return (name + "PatchInventory.txt");
        }

        /// <summary>
        /// Relative inventory path under the server root, e.g. ePatcher gives
        /// "patcher/PatcherPatchInventory.txt"; an unhandled type throws in getPatchTypeString.
        /// </summary>
        public static string getPatchInventorySuffix(EPatchType a_patchType)
        {
            string typeDir = getPatchTypeString(a_patchType) + '/';
            string patchInventoryFileName = getPatchInventoryFileName(a_patchType);
            return (typeDir + patchInventoryFileName);
        }

        /// <summary>
        /// Reads the field after the first underscore of an inventory line, e.g. "build_42_full"
        /// gives 42. Lines of two characters or fewer give -1. A longer line without an underscore
        /// throws IndexOutOfRangeException, and a non-numeric field throws FormatException.
        /// </summary>
        public static int getPatchInvEntryVersion(string a_patchInvEntry)
        {
            if (a_patchInvEntry.Length <= 2)
            {
                return -1;
            }
            string[] strArray = a_patchInvEntry.Split(new char[] { '_' });
            return Convert.ToInt32(strArray[1]);
        }

        /// <summary>
        /// Returns the highest version among the newline-separated inventory lines and skips blank
        /// ones, e.g. "a_3\nb_7\n\nc_5" gives 7. An empty inventory, or one whose lines all have
        /// two characters or fewer, gives -1.
        /// </summary>
        public static int getLatestVersion(string a_patchInventory)
        {
            int latest = -1;
            string[] entries = a_patchInventory.Split(new char[] { '\n' });
            foreach (string entry in entries)
            {
                if (entry.Trim().Length != 0)
                {
                    // Lines split from CRLF text keep a trailing '\r'. Trim above only decides
                    // emptiness; the untrimmed line is what gets parsed.
                    int version = getPatchInvEntryVersion(entry);
                    if (version > latest)
                    {
                        latest = version;
                    }
                }
            }
            return latest;
        }

        /// <summary>
        /// Maps each target to its folder under the compiled-in server base. eTestStage uses a
        /// separate host and ignores the base. Any other value, such as eInvalidTarget, throws
        /// ArgumentException.
        /// </summary>
        public static string getPatchServerBaseUri(EPatchTarget patchTarget)
        {
            string baseUri = "http://patcher.example/patch/";
            switch (patchTarget)
            {
                case EPatchTarget.eDevStage:
                    return (baseUri + "qa/");

                case EPatchTarget.eProduction:
                    return (baseUri + "Production/");

                case EPatchTarget.eLiveStage:
                    return (baseUri + "Live_Stage/");

                case EPatchTarget.eStable:
                    return (baseUri + "Stable/");

                case EPatchTarget.ePublicTest:
                    return (baseUri + "PublicTest/");

                case EPatchTarget.eTestStage:
                    return "http://patcher-test.example/test/";
            }
            throw new ArgumentException("Needs to be set to qa, main, or live", "patchTarget");
        }

        /// <summary>
        /// Returns the server base the installed build points at. It is "" when no bin directory is
        /// found, a fixed production base when the bin directory has no PatchTarget.dll, and
        /// otherwise the string from the static, parameterless PatchTarget.Target.getTarget in that
        /// assembly. Load and invoke errors reach the caller.
        /// </summary>
        public static string getPatchServerFromFile(string a_baseDir)
        {
            DirectoryInfo binDir = getBinDir(a_baseDir);
            if (binDir == null)
            {
                return "";
            }
            string dllName = "PatchTarget.dll";
            string dllPath = System.IO.Path.Combine(binDir.FullName, dllName);
            if (!File.Exists(dllPath))
            {
                return "http://patcher.example/patch/Production/";
            }
            try
            {
                // Loading from a byte array leaves the DLL file itself unlocked. GetType with true
                // throws if the type is absent; a missing method gives a null MethodInfo, and
                // Invoke then throws.
                Assembly assembly = Assembly.Load(File.ReadAllBytes(dllPath));
                Type type = assembly.GetType("PatchTarget.Target", true);
                MethodInfo method = type.GetMethod("getTarget");
                return (string) method.Invoke(null, null);
            }
            catch (Exception exception)
            {
                throw exception;
            }
        }

        /// <summary>
        /// Inventory URI from the compiled-in server table, e.g. ePatcher with eStable gives the
        /// base + "Stable/patcher/PatcherPatchInventory.txt".
        /// </summary>
        public static Uri getVariablePatchInventoryUri(EPatchType a_patchType, EPatchTarget patchTarget)
        {
            string serverUri = getPatchServerUriForType(a_patchType, patchTarget);
            string inventoryFileName = getPatchInventoryFileName(a_patchType);
            return new Uri(serverUri + inventoryFileName);
        }

        /// <summary>
        /// The server part comes from the installed PatchTarget.dll. When that server is "", the
        /// string is relative and the Uri constructor throws UriFormatException.
        /// </summary>
        public static Uri getPatchInventoryUriFromFile(EPatchType a_patchType, EPatchTarget patchTarget, string a_baseDir)
        {
            string serverUri = getPatchServerUriFromFile(a_patchType, false, a_baseDir);
            string inventoryFileName = getPatchInventoryFileName(a_patchType);
            return new Uri(serverUri + inventoryFileName);
        }

        /// <summary>
        /// Like getPatchServerUriForType, with the server read from PatchTarget.dll in a_baseDir's
        /// Bin32; no caller sets the flag.
        /// </summary>
        public static string getPatchServerUriFromFile(EPatchType a_patchType, bool a_bFlag, string a_baseDir)
        {
            string typeDir = getPatchTypeString(a_patchType) + '/';
            // Appends the type folder to whatever getPatchServerFromFile returns, e.g. an empty
            // server gives just "frontend/".
            return (getPatchServerFromFile(a_baseDir) + typeDir);
        }

        /// <summary>
        /// Target folder followed by type folder, e.g. eDevStage with eFrontend gives the base +
        /// "qa/frontend/".
        /// </summary>
        public static string getPatchServerUriForType(EPatchType a_patchType, EPatchTarget patchTarget)
        {
            string typeDir = getPatchTypeString(a_patchType) + '/';
            return (getPatchServerBaseUri(patchTarget) + typeDir);
        }

        /// <summary>
        /// Display name used as the per-target registry subkey in checkTempDirectory; eLiveStage is
        /// "Stage" here but "Live_Stage/" on the server. Unhandled values throw.
        /// </summary>
        public static string getPatchTargetString(EPatchTarget patchTarget)
        {
            switch (patchTarget)
            {
                case EPatchTarget.eDevStage:
                    return "Dev";

                case EPatchTarget.eProduction:
                    return "Production";

                case EPatchTarget.eLiveStage:
                    return "Stage";

                case EPatchTarget.eStable:
                    return "Stable";

                case EPatchTarget.ePublicTest:
                    return "PublicTest";

                case EPatchTarget.eTestStage:
                    return "Test";
            }
            throw new Exception("Unhandled EPatchTarget in getPatchTargetString()!?");
        }

        /// <summary>
        /// Reads the target enum from PatchTarget.dll directly inside a_directory; unlike
        /// getPatchServerFromFile, there is no bin-directory search. A missing DLL gives
        /// eProduction. Any load or invoke failure is swallowed and gives eInvalidTarget, because
        /// target is set to eProduction only after the existence check.
        /// </summary>
        public static EPatchTarget getPatchTargetFromFile(string a_directory)
        {
            EPatchTarget target = EPatchTarget.eInvalidTarget;
            try
            {
                string dllName = "PatchTarget.dll";
                string dllPath = System.IO.Path.Combine(a_directory, dllName);
                if (File.Exists(dllPath))
                {
                    Assembly assembly = Assembly.Load(File.ReadAllBytes(dllPath));
                    Type type = assembly.GetType("PatchTarget.Target", true);
                    MethodInfo method = type.GetMethod("getTargetEnum");
                    return (EPatchTarget) method.Invoke(null, null);
                }
                target = EPatchTarget.eProduction;
            }
            catch
            {
            }
            return target;
        }

        /// <summary>
        /// Lowercase type name, used both as the server folder and as the version DLL name prefix.
        /// </summary>
        public static string getPatchTypeString(EPatchType patchType)
        {
            switch (patchType)
            {
                case EPatchType.ePatcher:
                    return "patcher";

                case EPatchType.eFrontend:
                    return "frontend";
            }
            throw new Exception("Unhandled EPatchType in getPatchTypeString()!?");
        }

        /// <summary>
        /// Finds the bin directory for a game folder, returning null for a missing path or when
        /// nothing matches. A path ending in "bootstrapper" is moved up one level first. A
        /// directory named Bin32, bin32, Bin64 or bin64 is returned as is. Otherwise its children
        /// are searched: a Bin32 child wins at once, and a Bin64 child is kept only until a Bin32
        /// one turns up.
        /// </summary>
        public static DirectoryInfo getBinDir(string a_curDir)
        {
            if (!Directory.Exists(a_curDir))
            {
                return null;
            }
            string lowerDir = a_curDir.ToLower();
            // This check ignores case through ToLower, but the bin-folder names below match only
            // the two spellings listed for each.
            if (lowerDir.EndsWith("bootstrapper") || lowerDir.EndsWith(@"bootstrapper\"))
            {
                // e.g. C:\G\Bootstrapper becomes C:\G\Bootstrapper\..\, which DirectoryInfo
                // resolves to C:\G.
                a_curDir = a_curDir + @"\..\";
            }
            DirectoryInfo dir = new DirectoryInfo(a_curDir);
            if (((dir.Name == "Bin64") || (dir.Name == "bin64")) || ((dir.Name == "Bin32") || (dir.Name == "bin32")))
            {
                return dir;
            }
            DirectoryInfo binDir = null;
            foreach (DirectoryInfo subDir in dir.GetDirectories())
            {
                if ((subDir.Name == "Bin32") || (subDir.Name == "bin32"))
                {
                    binDir = subDir;
                    break;
                }
                if ((subDir.Name == "Bin64") || (subDir.Name == "bin64"))
                {
                    binDir = subDir;
                }
            }
            return binDir;
        }

        /// <summary>
        /// Relative path of an existing directory, ending in a separator, e.g. C:\G\Bin32 under
        /// C:\G gives "Bin32\". A directory that does not exist throws.
        /// </summary>
        public static string getRelDirPath(string a_fullDirPath, string a_baseDirPathToStrip)
        {
            if (!Directory.Exists(a_fullDirPath))
            {
                throw new Exception(string.Format("Invalid call to getRelDirPath() - '{0}' is not a valid directory", a_fullDirPath));
            }
            return getRelPath(endPathWithSlash(a_fullDirPath), a_baseDirPathToStrip);
        }

        /// <summary>
        /// Strips a base directory from a path and returns the rest, e.g. C:\G\\data\x.pak with
        /// base C:\G gives data\x.pak, and a path equal to the base plus a separator gives "". A
        /// path that does not start with the base throws. The comparison is case-sensitive.
        /// </summary>
        public static string getRelPath(string a_fullPath, string a_baseDirPathToStrip)
        {
            // Paths the runtime returns use its own separator ('/' under Mono): compare both in
            // that form. On Windows this changes nothing.
            a_fullPath = a_fullPath.Replace('\\', Path.DirectorySeparatorChar);
            a_baseDirPathToStrip = a_baseDirPathToStrip.Replace('\\', Path.DirectorySeparatorChar);
            // The trailing separator stops C:\G from matching C:\Games\x as a prefix.
            string baseDir = endPathWithSlash(a_baseDirPathToStrip);
            string doubleSeparator = new string(Path.DirectorySeparatorChar, 2);
            string separator = Path.DirectorySeparatorChar.ToString();
            if (baseDir.Contains(doubleSeparator))
            {
                baseDir = baseDir.Replace(doubleSeparator, separator);
            }
            if (a_fullPath.Contains(doubleSeparator))
            {
                a_fullPath = a_fullPath.Replace(doubleSeparator, separator);
            }
            if (!a_fullPath.StartsWith(baseDir))
            {
                throw new Exception(string.Format("Invalid call to getRelPath() - '{0}' does not start with '{1}'", a_fullPath, a_baseDirPathToStrip));
            }
            return a_fullPath.Substring(baseDir.Length);
        }

        /// <summary>
        /// Reads the installed version for a patch type by calling the static
        /// VersionDll.Version.getVersion in &lt;type&gt;_version.dll from the bin directory.
        /// Returns -1 when there is no bin directory or no DLL, the same "no version" value
        /// getLatestVersion uses. Load and invoke failures reach the caller.
        /// </summary>
        public static int getVersionFromFile(string a_baseDir, EPatchType a_patchType)
        {
            DirectoryInfo binDir = getBinDir(a_baseDir);
            if (binDir == null)
            {
                return -1;
            }
            string versionDllName = getVersionDllName(a_patchType);
            string versionDllPath = System.IO.Path.Combine(binDir.FullName, versionDllName);
            if (!File.Exists(versionDllPath))
            {
                return -1;
            }
            int version = -1;
            try
            {
                Assembly assembly = Assembly.Load(File.ReadAllBytes(versionDllPath));
                Type type = assembly.GetType("VersionDll.Version", true);
                MethodInfo method = type.GetMethod("getVersion");
                version = (int) method.Invoke(null, null);
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return version;
        }

        /// <summary>
        /// e.g. eFrontend gives "frontend_version.dll".
        /// </summary>
        public static string getVersionDllName(EPatchType a_patchType)
        {
            return (getPatchTypeString(a_patchType) + "_version.dll");
        }

        /// <summary>
        /// True only for a file whose whole name is ".delete", the marker that tags its directory
        /// for deletion (see isDirTaggedForDelete).
        /// </summary>
        public static bool isDeleteDir(FileInfo a_file)
        {
            return (a_file.Name == getDeleteFileExt());
        }

        /// <summary>
        /// e.g. "a.pak.delete" gives true; ".delete" alone gives false because its name is no
        /// longer than the extension.
        /// </summary>
        public static bool isDeleteFile(FileInfo a_file)
        {
            return ((a_file.Extension == getDeleteFileExt()) && (a_file.Name.Length > getDeleteFileExt().Length));
        }

        /// <summary>
        /// Looks for the ".delete" marker file directly inside a_dirPath.
        /// </summary>
        public static bool isDirTaggedForDelete(string a_dirPath)
        {
            string path = endPathWithSlash(a_dirPath) + getDeleteFileExt();
            return File.Exists(path);
        }

        public static bool isHashFile(FileInfo a_file)
        {
            return (a_file.Extension == getHashFileExt());
        }

        public static bool isManifestFile(FileInfo a_file)
        {
            return (a_file.Extension == getManifestFileExt());
        }

        public static bool isNewFile(FileInfo a_file)
        {
            return (a_file.Extension == getNewFileExt());
        }

        /// <summary>
        /// FileInfo.Extension is the text from the last dot, so "x.pak__new" yields ".pak__new";
        /// both comparisons are case-sensitive.
        /// </summary>
        public static bool isPakFile(FileInfo a_file)
        {
            return ((a_file.Extension == ".pak") || (a_file.Extension == ".pak__new"));
        }

        /// <summary>
        /// Suffix test on a path string, case-sensitive like the FileInfo overload.
        /// </summary>
        public static bool isPakFile(string a_filePath)
        {
            return (a_filePath.EndsWith(".pak") || a_filePath.EndsWith(".pak__new"));
        }

        public static bool isPatchFile(FileInfo a_file)
        {
            return (a_file.Extension == getPatchFileExt());
        }

        /// <summary>
        /// Copies with overwrite. If that fails and the HRESULT is the full-disk value, the code
        /// throws InsufficialDiskSpaceException naming the destination's root. Otherwise, if the
        /// destination exists, its read-only flag is cleared, the copy is retried, and the
        /// destination's earlier attributes are put back. If the destination does not exist, the
        /// original exception is rethrown.
        /// </summary>
        public static void safeCopyFile(string sourcePath, string destPath)
        {
            try
            {
                File.Copy(sourcePath, destPath, true);
            }
            catch (Exception exception)
            {
                int hr = Marshal.GetHRForException(exception);
                if (hr == -2147024784)
                {
                    string pathRoot = Path.GetPathRoot(destPath);
                    // Constructing this exception already shows a message box, before it is
                    // thrown.
                    throw new InsufficialDiskSpaceException("Insufficient disk space on " + pathRoot, exception);
                }
                if (File.Exists(destPath))
                {
                    FileAttributes attributes = File.GetAttributes(destPath);
                    if ((File.GetAttributes(destPath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        File.SetAttributes(destPath, attributes & ~FileAttributes.ReadOnly);
                    }
                    // A failure of this retry propagates, and the read-only flag then stays
                    // cleared.
                    File.Copy(sourcePath, destPath, true);
                    // Restores the attributes read before the retry, so a read-only destination is
                    // read-only again with the new content.
                    File.SetAttributes(destPath, attributes);
                }
                else
                {
                    throw;
                }
            }
        }

        public static void safeDeleteDir(DirectoryInfo a_curDir)
        {
            safeDeleteDir(a_curDir.FullName);
        }

        /// <summary>
        /// Deletes a directory tree. If the first attempt fails, read-only is cleared on every file
        /// below it and the delete is tried once more; a second failure reaches the caller.
        /// Attributes of the directories themselves are left unchanged.
        /// </summary>
        public static void safeDeleteDir(string dirPath)
        {
            try
            {
                Directory.Delete(dirPath, true);
            }
            catch
            {
                foreach (string file in Directory.GetFiles(dirPath, "*", SearchOption.AllDirectories))
                {
                    if ((File.GetAttributes(file) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        File.SetAttributes(file, File.GetAttributes(file) & ~FileAttributes.ReadOnly);
                    }
                }
                Directory.Delete(dirPath, true);
            }
        }

        /// <summary>
        /// Deletes a file, retrying once after clearing read-only when the first delete throws; a
        /// second failure reaches the caller.
        /// </summary>
        public static void safeDeleteFile(string filePath)
        {
            try
            {
                File.Delete(filePath);
            }
            catch
            {
                FileAttributes attributes = File.GetAttributes(filePath);
                if ((File.GetAttributes(filePath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    File.SetAttributes(filePath, attributes & ~FileAttributes.ReadOnly);
                }
                File.Delete(filePath);
            }
        }

        /// <summary>
        /// Clears only the read-only flag and keeps the other attributes; a missing file is
        /// ignored.
        /// </summary>
        public static void stripReadOnly(string filePath)
        {
            if (File.Exists(filePath))
            {
                FileAttributes attributes = File.GetAttributes(filePath);
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    File.SetAttributes(filePath, attributes & ~FileAttributes.ReadOnly);
                }
            }
        }

        /// <summary>
        /// Reports whether a file can be opened right now. A missing file gives false, a failed
        /// open with IOException (such as a sharing violation) or UnauthorizedAccessException gives
        /// true, and otherwise the result is false.
        /// </summary>
        public static bool IsFileLocked(string fileName)
        {
            FileInfo info = new FileInfo(fileName);
            if (!info.Exists)
            {
                return false;
            }
            try
            {
                // A read-only file is opened for reading only; one that may not be written counts as locked.
                using (new FileStream(fileName, FileMode.OpenOrCreate, info.IsReadOnly ? FileAccess.Read : FileAccess.ReadWrite))
                {
                }
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the trailing operation extension, checked in the order .patch, .newfile,
        /// .delete, e.g. "data\x.pak.patch" gives "data\x.pak". A directory marker path
        /// "data\.delete" gives "data\". Any other path throws.
        /// </summary>
        public static string stripPatchFileExt(string a_patchFilePath)
        {
            string ext;
            if (a_patchFilePath.EndsWith(PatchUtilities.getPatchFileExt()))
            {
                ext = PatchUtilities.getPatchFileExt();
            }
            else if (a_patchFilePath.EndsWith(PatchUtilities.getNewFileExt()))
            {
                ext = PatchUtilities.getNewFileExt();
            }
            else
            {
                if (!a_patchFilePath.EndsWith(PatchUtilities.getDeleteFileExt()))
                {
                    throw new Exception(string.Format("File {0} is not a patch file!?", a_patchFilePath));
                }
                ext = PatchUtilities.getDeleteFileExt();
            }
            return a_patchFilePath.Remove(a_patchFilePath.Length - ext.Length);
        }

        /// <summary>
        /// Splits one pixel read as a little-endian uint: alpha is the top byte, then red and
        /// green, with blue as the low byte. It matches when every channel is within tolerance of
        /// color1, so tolerance 1 accepts the key ±1 per channel.
        /// </summary>
        private static unsafe bool colorsMatch(uint* pixelPtr, Color color1, int tolerance)
        {
            if (tolerance < 0)
            {
                tolerance = 0;
            }
            byte a = (byte) (pixelPtr[0] >> 24);
            byte r = (byte) (pixelPtr[0] >> 0x10);
            byte g = (byte) (pixelPtr[0] >> 8);
            byte b = (byte) pixelPtr[0];
            Color color2 = Color.FromArgb(a, r, g, b);
            return (((Math.Abs(color1.A - color2.A) <= tolerance) && (Math.Abs(color1.R - color2.R) <= tolerance)) && ((Math.Abs(color1.G - color2.G) <= tolerance) && (Math.Abs(color1.B - color2.B) <= tolerance)));
        }

        /// <summary>
        /// Called once per directory, after all of its subdirectories have been walked.
        /// </summary>
        public delegate void TraversalDirOpFunc(DirectoryInfo a_curDir);

        /// <summary>
        /// Called once for each file of a directory, after that directory's own delegate.
        /// </summary>
        public delegate void TraversalFileOpFunc(FileInfo a_curFile);
    }
}
