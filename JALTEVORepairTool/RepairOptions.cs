namespace JALTEVORepairTool
{
    /// <summary>What a fix does beyond replacing mismatched files; all off by default.</summary>
    public class RepairOptions
    {
        public bool TwoWayConsolidation = false;
        public bool CleanShaders = false;
        public bool CleanFEData = false;
        public bool CleanProfile = false;
        public bool CleanSystemOverride = false;
    }
}
