/*
 * Decides whether any of three fixed product codes has an uninstall entry in HKLM. It reads each
 * code's DisplayVersion from the native Uninstall path and then from the WOW6432Node path, both
 * opened through the 64-bit view. CheckIfInstalled resets Installed, stops at the first code that
 * yields a non-empty version and then sets GE_INSTALLED to "1"; when nothing is found, the
 * property is left as it was. Enabling the firewall does nothing for this type.
 */
using System.Collections.Generic;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;

namespace InstallerSupport
{
    internal class GeoExpressInstallationInfo : InstallationInfo
    {
        private const string kGEKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// The 32-bit entries are reached through this explicit WOW6432Node path rather than by
        /// opening a 32-bit base key.
        /// </summary>
        private const string kGEWOW6432KeyPath = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string kGEKeyName = "DisplayVersion";

        public GeoExpressInstallationInfo() : base("GeoExpress") { }

        public override void EnableFirewallOnInstalled(Session session)
        {
            // Do nothing for GE.
        }

        /// <summary>
        /// Returns the DisplayVersion string for one product code. It returns null when the base
        /// key, the entry or a non-empty string value is missing; a non-string value also gives
        /// null.
        /// </summary>
        private string GetDisplayVersion(string guid)
        {
            using (var localMachine = RegistryExtensions.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryExtensions.RegistryHiveType.X64, false))
            {
                if (localMachine != null) // x64
                {
                    string key = kGEKeyPath + guid;
                    using (var productKey = localMachine.OpenSubKey(key))
                    {
                        if (productKey != null)
                        {
                            var version = productKey.GetValue(kGEKeyName) as string;
                            if (version != null && version.Length > 0)
                            {
                                return version;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Performs the same lookup as GetDisplayVersion, under the WOW6432Node path.
        /// </summary>
        private string GetWOW6432DisplayVersion(string guid)
        {
            using (var localMachine = RegistryExtensions.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryExtensions.RegistryHiveType.X64, false))
            {
                if (localMachine != null) // x64
                {
                    string key = kGEWOW6432KeyPath + guid;
                    using (var productKey = localMachine.OpenSubKey(key))
                    {
                        if (productKey != null)
                        {
                            var version = productKey.GetValue(kGEKeyName) as string;
                            if (version != null && version.Length > 0)
                            {
                                return version;
                            }
                        }
                    }
                }
            }

            return null;
        }

        public override void CheckIfInstalled(Session session)
        {

            GeneralSupport.Log(session, "Checking if GeoExpress is installed...");

            this.Installed = false;

            var guids = new List<string>();
            guids.Add("{3F347F84-8B86-423F-88C2-E1840D3209F1}");
            guids.Add("{1AD56031-76AB-40DF-A4A7-677AA6729596}");
            guids.Add("{4699F615-8AE0-43DD-AC4A-E51AF2498188}");

            // The native path is checked before the 32-bit one for each code. The first hit ends
            // the loop, so only one version is logged.
            foreach (var guid in guids)
            {
                string version;
                version = GetDisplayVersion(guid);
                if (version != null)
                {
                    GeneralSupport.Log(session, "Geoexpress CLI was found at " + version);
                    this.Installed = true;
                    break;
                }
                version = GetWOW6432DisplayVersion(guid);
                if (version != null)
                {
                    GeneralSupport.Log(session, "Geoexpress CLI was found at " + version);
                    this.Installed = true;
                    break;
                }
            }

            if (this.Installed)
            {
                // If we're installed, then set the property so the user is informed about what happens.
                session["GE_INSTALLED"] = "1";
            }
        }
    }
}
