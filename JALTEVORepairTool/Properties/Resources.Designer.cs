namespace JALTEVORepairTool.Properties
{
    using System.Drawing;
    using System.Resources;

    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new ResourceManager("JALTEVORepairTool.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static Bitmap OmicronDlgBanner
        {
            get
            {
                return (Bitmap)ResourceManager.GetObject("OmicronDlgBanner");
            }
        }
    }
}
