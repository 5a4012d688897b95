/*
 * Records which subkeys under kGIKeyPath in the 64-bit HKLM view belong to a WiX-based
 * installation. CheckWix marks a subkey whose Installer value is "WIX" by setting
 * P.Installed_GI_<subkey name> to "1" and Installed to true. CheckIfInstalled resets Installed,
 * checks every subkey rather than stopping at the first match, and sets GI_INSTALLED once at the
 * end if any subkey matched.
 */
using System;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;

namespace InstallerSupport
{
    internal class GeographicImagerInstallationInfo : InstallationInfo
    {
        private const string kGIKeyPath = @"SOFTWARE\Evviza\Geographic Imager";
        private const string kGIKeyVersion = "Version";
        private const string kGIKeyInstaller = "Installer";
        private const string kInstalled = "1";

        public GeographicImagerInstallationInfo() : base("GeograhicImager") { }

        public override void EnableFirewallOnInstalled(Session session)
        {
            // Do nothing for Geographic Imager.
        }

        /// <summary>
        /// Returns true only when the Installer value is exactly "WIX". A missing subkey or any
        /// other installer value leaves the session untouched, and the Version value changes only
        /// the log text.
        /// </summary>
        private bool CheckWix(Session session, RegistryKey GIKey, string InstalledPSName)
        {
            using (var PSKey = GIKey.OpenSubKey(InstalledPSName))
            {
                if (PSKey != null)
                {
                    var installer = PSKey.GetValue(kGIKeyInstaller) as string;
                    if (installer == "WIX")
                    {
                        var version = PSKey.GetValue(kGIKeyVersion) as string;
                        if (version != null)
                        {
                            GeneralSupport.Log(session, InstalledPSName + " was installed GI " + version + ".");
                        }
                        else
                        {
                            GeneralSupport.Log(session, InstalledPSName + " was installed GI.");
                        }
                        session[GetGIInstalledInPSPropertyName(InstalledPSName)] = kInstalled;
                        Installed = true;
                        return true;
                    }
                }
            }

            return false;
        }

        public override void CheckIfInstalled(Session session)
        {

            GeneralSupport.Log(session, "Checking which PS was already installed Geographic Imager...");

            Installed = false;

            using (var localMachine = RegistryExtensions.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryExtensions.RegistryHiveType.X64, false))
            {
                if (localMachine != null) // x64
                {
                    using (var GIKey = localMachine.OpenSubKey(kGIKeyPath))
                    {
                        if (GIKey != null)
                        {
                            var subKeys = GIKey.GetSubKeyNames();
                            if (subKeys != null && subKeys.Length > 0)
                            {
                                foreach (var InstalledPSName in subKeys)
                                {
                                    // The return value is ignored here; Installed stays true once
                                    // any subkey has matched.
                                    CheckWix(session, GIKey, InstalledPSName);
                                }
                            }
                        }
                    }
                }
            }

            if (Installed)
            {
                // If we're installed, then set the property so the user is informed about what happens.
                session["GI_INSTALLED"] = kInstalled;
            }
        }

        /// <summary>
        /// For example, a subkey named ABC gives "P.Installed_GI_ABC".
        /// </summary>
        private static string GetGIInstalledInPSPropertyName(string InstalledPSName)
        {
            return "P.Installed_GI_" + InstalledPSName;
        }
    }
}
