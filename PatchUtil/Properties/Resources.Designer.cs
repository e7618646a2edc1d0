namespace PatchUtil.Properties
{
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.Globalization;
    using System.Resources;

    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0"), DebuggerNonUserCode]
    public class Resources
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        public static Bitmap Omicron
        {
            get
            {
                object obj = ResourceManager.GetObject("Omicron", resourceCulture);
                return (Bitmap) obj;
            }
        }

        public static Bitmap PatcherTitleBarLeftCorner
        {
            get
            {
                object obj = ResourceManager.GetObject("PatcherTitleBarLeftCorner", resourceCulture);
                return (Bitmap) obj;
            }
        }

        public static Bitmap PatcherTitleBarRightCorner
        {
            get
            {
                object obj = ResourceManager.GetObject("PatcherTitleBarRightCorner", resourceCulture);
                return (Bitmap) obj;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    ResourceManager manager = new ResourceManager("PatchUtil.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = manager;
                }
                return resourceMan;
            }
        }
    }
}
