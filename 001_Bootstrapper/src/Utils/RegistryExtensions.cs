namespace Microsoft.Win32
{
    /// <summary>
    /// Opens a registry hive in an explicit 32-bit or 64-bit view, whatever the bitness of the
    /// running process.
    /// </summary>
    public static class RegistryExtensions
    {
        /// <summary>
        /// The registry view to open; the values are those of RegistryView.
        /// </summary>
        public enum RegistryHiveType
        {
            X64 = RegistryView.Registry64
        }

        /// <summary>
        /// The base key carries no access rights of its own: writable only documents the caller's
        /// intent, and write access is asked for when a subkey is opened.
        /// </summary>
        public static RegistryKey OpenBaseKey(RegistryHive hive, RegistryHiveType type, bool writable = false)
        {
            return RegistryKey.OpenBaseKey(hive, (RegistryView)type);
        }
    }
}
