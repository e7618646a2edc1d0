using System;

namespace JALTEVORepairTool
{
    /// <summary>A game file that failed the scan and the live/ address it is fetched from.</summary>
    public struct MismatchPair
    {
        public String fileName;
        public String fileUrl;
    }
}
