namespace InstallerSupport
{
    using Microsoft.Win32;

    /// <summary>
    /// Information about an installed version of Geographic Imager.
    /// </summary>
    internal class GeographicImagerInstallationInfo : InstallationInfo
    {
        // Geographic Imager in Registry, we have filter
         // REF: [REG_SZ] Version = 1.8.0.0.
         // REF: [REG_SZ] Build = 30075.
         // REF: [REG_SZ] Date = 'Mon Aug 30 22:15:24 2021'
         // REF: [REG_SZ] BuildStyle = Debug
         // REF: [REG_SZ] BuildNet64 = 1
         // REF: [REG_SZ] NetMainLanguage = 'en'
         // REF: [REG_SZ] NetSubLanguage = 'CA'
         // REF: [REG_SZ] BuildUnix64 = 1
         // REF: [REG_SZ] BuildWindows64 = 1
         // REF: [REG_SZ] AndesInstall = 1
         // REF: [REG_SZ] Installer'=''WIX

        private const string kGIKeyPath = "SOFTWARE\\Evviza\\Geographic Imager";

        /// <summary>
        /// Read from each subkey to log which version is present, if it has one.
        /// </summary>
        private const string kGIKeyVersion = "Version";
        /// <summary>
        /// Only subkeys whose Installer value is exactly "WIX" count as installed.
        /// </summary>
        private const string kGIKeyInstaller = "Installer";

        private const string kInstalled = "1";

        /// <summary>
        /// Constructor.
        /// </summary>
        public GeographicImagerInstallationInfo()
            :
            base("GeograhicImager")
        {
        }

        /// <summary>
        /// No firewall permissions are needed for Geographic Imager itself.
        /// </summary>
        /// <param name="session">Installer session.</param>
        public override void EnableFirewallOnInstalled(Session session)
        {
            // Intentionally blank.
        }

        private bool CheckWix(Session session, RegistryKey giKey, string installedPSName)
        {
            using (RegistryKey psKey = giKey.OpenSubKey(installedPSName))
            {
                if (psKey != null && (psKey.GetValue(GeographicImagerInstallationInfo.kGIKeyInstaller) as string) == "WIX")
                {
                    // Found!
                    string giVersion = psKey.GetValue(kGIKeyVersion) as string;
                    if (giVersion != null)
                    {
                        GeneralSupport.Log(session, installedPSName + " was installed GI " + giVersion + ".");
                    }
                    else
                    {
                        GeneralSupport.Log(session, installedPSName + " was installed GI.");
                    }
                    // One property is written per qualifying subkey, so several hosts can be flagged
                    // in the same pass.
                    session[GetGIInstalledInPSPropertyName(installedPSName)] = kInstalled;

                    this.Installed = true;

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Check if Geographic Imager is installed and Version == Version, if so set the included
        /// version info accordingly.
        /// </summary>
        /// <param name="session">Installer session.</param>
        public override void CheckIfInstalled(Session session)
        {
            GeneralSupport.Log(session, "Checking which PS was already installed Geographic Imager...");
            this.Installed = false;

            using (RegistryKey localMachine = RegistryExtensions.OpenBaseKey(RegistryHive.LocalMachine, RegistryExtensions.RegistryHiveType.X64))
            {
                if (localMachine != null)
                {
                    using (RegistryKey giKey = localMachine.OpenSubKey(GeographicImagerInstallationInfo.kGIKeyPath))
                    {
                        if (giKey != null)
                        {
                            string[] subKeys = giKey.GetSubKeyNames();
                            // Every subkey is checked, and the loop does not stop at the first
                            // match, so every qualifying host gets its own property.
                            if (subKeys != null && subKeys.Length > 0)
                            {
                                foreach (string subKeyName in subKeys)
                                {
                                    CheckWix(session, giKey, subKeyName);
                                }
                            }
                        }
                    }
                }
            }

            // GI_INSTALLED is written only when a match is found. It is never cleared here, so a
            // value from an earlier run is kept.
            if (this.Installed)
            {
                session["GI_INSTALLED"] = kInstalled;
            }
        }

        /// <summary>
        /// Subkey names are inserted as they are, so the property name follows the registry's
        /// spelling and case exactly.
        /// </summary>
        private static string GetGIInstalledInPSPropertyName(string InstalledPSName)
        {
            return "P.Installed_GI_" + InstalledPSName;
        }
    }
}
