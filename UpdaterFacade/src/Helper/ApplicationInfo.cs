using System;

namespace UpdaterFacade.Helper
{
    /// <summary>
    /// Tells whether the program runs as a 32 bit or a 64 bit process. The database provider and
    /// the executable's name (updater32.exe or updater64.exe) go by it.
    /// </summary>
    public class ApplicationInfo
    {
        public bool Is32Bit()
        {
            return !Environment.Is64BitProcess;
        }

        /// <summary>
        /// "32 bit" or "64 bit", as shown to the user.
        /// </summary>
        public string GetBitVariant()
        {
            return GetBitVariantSuffix() + " bit";
        }

        /// <summary>
        /// "32" or "64", the suffix of the executable's name.
        /// </summary>
        public string GetBitVariantSuffix()
        {
            return Is32Bit() ? "32" : "64";
        }
    }
}
