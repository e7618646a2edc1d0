using PatchUtil;

namespace PatchBot
{
    /// <summary>
    /// One patch op that createPatchedFiles prepared: the game file it changes, the patched copy
    /// and the patch it came from, and the file that performPatch swaps in.
    /// </summary>
    public class PatchFilePair
    {
        public EPatchOp patchOp;
        public string OriginalFileName;
        public string PatchedFileName;
        public string PatchFileName;
        public string NewFileName;
    }

    /// <summary>
    /// A file that performPatch swapped: its backup (or the new file itself), kept for a rollback.
    /// </summary>
    public class PatchedFile
    {
        public string backupFileName;
        public EPatchOp patchOp;
    }
}
