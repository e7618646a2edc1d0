/*
 * Supplies a constant integer version number through one static method.
 */
using System;

namespace VersionDll
{
    public class Version
    {
        private const int k_version = 19;

        public static int getVersion()
        {
            return k_version;
        }
    }
}
