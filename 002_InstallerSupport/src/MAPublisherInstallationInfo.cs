using System;
using System.IO;
using Microsoft.Win32;

namespace InstallerSupport
{
    /// <summary>
    /// Installed versions of MAPublisher, the sibling product under HKLM\SOFTWARE\Evviza: one
    /// subkey for each version or host.
    /// </summary>
    internal class MAPublisherInstallationInfo : InstallationInfo
    {
        private const string kMPKeyPath = @"SOFTWARE\Evviza\MAPublisher";
        private const string kMPKeyVersion = "Version";
        private const string kMPKeyInstaller = "Installer";
        private const string kMPKeyInstallPath = "InstallPath";
        private const string kMPUninstaller = "uninstallMP.exe";
        private const string kInstalled = "1";

        public MAPublisherInstallationInfo() : base("MAPublisher") { }

        public override void EnableFirewallOnInstalled(Session session)
        {
            // Do nothing for MAPublisher.
        }

        /// <summary>
        /// Each subkey whose Installer value is exactly "WIX" sets P.Installed_MP_&lt;subkey name&gt;,
        /// and any of them sets MP_INSTALLED.
        /// </summary>
        public override void CheckIfInstalled(Session session)
        {
            GeneralSupport.Log(session, "Checking which hosts already have MAPublisher installed...");

            Installed = false;
            ForEachSubKey(session, (name, key) =>
            {
                if (key.GetValue(kMPKeyInstaller) as string == "WIX")
                {
                    GeneralSupport.Log(session, name + " was installed MP " + key.GetValue(kMPKeyVersion) + ".");
                    session["P.Installed_MP_" + name] = kInstalled;
                    Installed = true;
                }
                return false;
            });

            if (Installed)
            {
                session["MP_INSTALLED"] = kInstalled;
            }
        }

        /// <summary>
        /// A subkey with an InstallPath and no Installer value is an NSIS installation. The first
        /// one found has its uninstaller run silently; it is removed once the uninstaller is gone.
        /// </summary>
        public void UninstallNsis(Session session)
        {
            ForEachSubKey(session, (name, key) =>
            {
                string installPath = key.GetValue(kMPKeyInstallPath) as string;
                if (key.GetValue(kMPKeyInstaller) is string || installPath == null)
                {
                    return false;
                }

                string uninstaller = installPath + "\\" + kMPUninstaller;
                GeneralSupport.Log(session, "Uninstalling NSIS installation '" + name + "' with '" + uninstaller + "'...");
                if (RunCommand(session, uninstaller, "/S") == 0 && !File.Exists(uninstaller))
                {
                    GeneralSupport.Log(session, "NSIS installation '" + name + "' was uninstalled.");
                }
                else
                {
                    GeneralSupport.Log(session, "Unable to uninstall NSIS installation '" + name + "'!");
                }
                return true;
            });
        }

        /// <summary>
        /// Calls back with each subkey of the product key until the callback returns true.
        /// </summary>
        private static void ForEachSubKey(Session session, Func<string, RegistryKey, bool> callback)
        {
            using (var localMachine = RegistryExtensions.OpenBaseKey(RegistryHive.LocalMachine, RegistryExtensions.RegistryHiveType.X64, false))
            using (var mpKey = localMachine?.OpenSubKey(kMPKeyPath))
            {
                if (mpKey == null)
                {
                    GeneralSupport.Log(session, "Unable to open key 'HKLM\\" + kMPKeyPath + "'.");
                    return;
                }
                foreach (var name in mpKey.GetSubKeyNames())
                {
                    using (var subKey = mpKey.OpenSubKey(name))
                    {
                        if (subKey != null && callback(name, subKey))
                        {
                            return;
                        }
                    }
                }
            }
        }
    }
}
