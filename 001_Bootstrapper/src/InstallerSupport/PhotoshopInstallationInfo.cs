/*
 * Detects one version of a 64-bit host application and records its location, version parts, plugin
 * folder and language state in the shared Session property bag. CheckIfInstalled walks the
 * configured CLSID and ProgId entries and resolves each to a LocalServer32 executable, then checks
 * its architecture and major version. It then calls FindCurrentLanguage and FindSupportedLanguages
 * before deciding the installed flag from the plugin folder and the UI language.
 * EnableFirewallOnInstalled and CheckIfNeedTbbFiles read properties that CheckIfInstalled writes,
 * so they depend on it having run first in the same session.
 */
namespace InstallerSupport
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using Microsoft.Win32;

    /// <summary>
    /// Information about an installation of Photoshop.
    /// </summary>
    internal partial class PhotoshopInstallationInfo : InstallationInfo
    {
        /// <summary>
        /// Value written for the installed flag. kNotInstalled is "" because Session returns the
        /// empty string for any name never set, so comparing against it also covers a missing flag.
        /// </summary>
        private const string kInstalled = "1";
        private const string kNotInstalled = "";

        /// <summary>
        /// Entries tried in order until one succeeds. Each is a braced CLSID or a ProgId resolved
        /// through its CLSID subkey.
        /// </summary>
        private string[] ClsidKeyAddressList;
        /// <summary>
        /// Compared with the executable's FileMajorPart. SupportedMinorVersion is only stored in
        /// the session for later use.
        /// </summary>
        private int Version;
        private int SupportedMinorVersion;

        private const string kCodeFieldName = "code";
        private const string kGuidFieldName = "guid";
        private const string kVersionFieldName = "version";
        private const string kSupportedMinorVersionFieldName = "supported_minor_version";

        private const string kSupportedVersionsTableName = "SupportedVersions";
        private const string kShortcutsKeyName = "Shortcuts";
        private const string kProductNameKeyName = "NAME";
        private const string kProductVersionKeyName = "VERSION";
        private const string kLocalesFolderName = "Locales";

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="versionName">Version name e.g. "PS40"</param>
        /// <param name="guidKeyAddress">Registry address for GUID for CLSID e.g. "{6B964EA6-BA21-11D3-9180-00A0C9065DBA}".</param>
        /// <param name="version">Version (major version) e.g. 14.</param>
        /// <param name="supportedMinorVersion">Supported minor version e.g. 1.</param>
        public PhotoshopInstallationInfo(string versionName, string guidKeyAddress, int version, int supportedMinorVersion)
            : base(versionName)
        {
            // A comma-separated list is tried entry by entry, and a later one is read only if the
            // earlier ones fail. Entries are trimmed, so "ProgId, {GUID}" is read as a CLSID too.
            this.ClsidKeyAddressList = Array.ConvertAll(guidKeyAddress.Split(','), entry => entry.Trim());
            this.Version = version;
            this.SupportedMinorVersion = supportedMinorVersion;
        }

        /// <summary>
        /// Check if this version of Photoshop is installed, if so set the included
        /// version info accordingly.
        /// </summary>
        /// <param name="session">Installer session.</param>
        public override void CheckIfInstalled(Session session)
        {
            GeneralSupport.Log(session, "Checking if " + this.VersionName + " is installed...");

            // Installed is not reset before the loop. Each pass may set it, and the check after
            // the using block clears it whenever the installed property is still empty.
            foreach (string clsidKeyAddress in this.ClsidKeyAddressList)
            {
                // The classes root is opened with the X64 hive type and disposed once per entry
                // rather than once for the whole loop.
                using (RegistryKey classesRoot = RegistryExtensions.OpenBaseKey(RegistryHive.ClassesRoot, RegistryExtensions.RegistryHiveType.X64))
                {
                    if (classesRoot != null)
                    {
                        string hostHiveKeyPath = string.Empty;

                        // A braced entry gives "CLSID\{GUID}\LocalServer32" directly. Any other
                        // entry is read as a ProgId, and the default value of its CLSID subkey
                        // supplies the GUID.
                        if (clsidKeyAddress.StartsWith("{"))
                        {
                            hostHiveKeyPath = "CLSID\\" + clsidKeyAddress + "\\LocalServer32";
                        }
                        else
                        {
                            using (RegistryKey clsidOpen = classesRoot.OpenSubKey(clsidKeyAddress + "\\CLSID"))
                            {
                                if (clsidOpen != null)
                                {
                                    hostHiveKeyPath = string.Format(CultureInfo.InvariantCulture, "CLSID\\{0}\\LocalServer32", clsidOpen.GetValue(null));
                                }
                                else
                                {
                                    GeneralSupport.Log(session, "Cannot find CLSID key '" + clsidKeyAddress + "'!");
                                }
                            }
                        }

                        if (string.IsNullOrEmpty(hostHiveKeyPath) == false)
                        {
                            // HKEY_CLASSES_ROOT\Wow6432Node\CLSID\{6B964EA6-BA21-11D3-9180-00A0C9065DBA}\LocalServer32\(Default)
                            using (RegistryKey applicationPath = classesRoot.OpenSubKey(hostHiveKeyPath))
                            {
                                if (applicationPath != null)
                                {
                                    object name = applicationPath.GetValue(null);

                                    if (name != null)
                                    {
                                        GeneralSupport.Log(session, "Found " + this.VersionName + " candidate in registry at '" + name.ToString() + "'");

                                        string executablePath = name.ToString();

                                        // Removes only the exact text "/Automation" wherever it
                                        // occurs, then trims trailing spaces. "C:\App\app.exe
                                        // /Automation" becomes "C:\App\app.exe", but a lowercase
                                        // "/automation" would stay and File.Exists would fail.
                                        executablePath = executablePath.Replace("/Automation", "");
                                        executablePath = executablePath.TrimEnd(' ');

                                        // Check if it exists.
                                        if (File.Exists(executablePath))
                                        {
                                            FileVersionInfo executableVersionInfo = FileVersionInfo.GetVersionInfo(executablePath);
                                            GeneralSupport.BinaryType? binaryType = GeneralSupport.GetBinaryType(executablePath);
                                            // All three conditions are needed: the file must
                                            // report a 64-bit binary type, have version info, and
                                            // have a major part equal to Version. Otherwise only
                                            // diagnostics are logged.
                                            if (binaryType.HasValue &&
                                                (binaryType == GeneralSupport.BinaryType.SCS_64BIT_BINARY) &&
                                                executableVersionInfo != null &&
                                                (executableVersionInfo.FileMajorPart == this.Version)
                                               )
                                            {
                                                GeneralSupport.Log(session, string.Format(CultureInfo.InvariantCulture, "Version of Photoshop is '{0}'; Minor Version is '{1}'; 64-bit.", executableVersionInfo.FileVersion, executableVersionInfo.FileMinorPart));
                                                GeneralSupport.Log(session, string.Format(CultureInfo.InvariantCulture, "Supported minor version '{0}'.", this.SupportedMinorVersion));

                                                // Save supported minor version.
                                                session[this.GetSupportedMinorVersionPropertyName()] = this.SupportedMinorVersion.ToString();

                                                // Save installed minor version.
                                                session[this.GetInstalledMinorVersionPropertyName()] = executableVersionInfo.FileMinorPart.ToString();

                                                // Save installed sub-minor version
                                                session[this.GetInstalledSubMinorVersionPropertyName()] = executableVersionInfo.FileBuildPart.ToString();

                                                // Save direct path to PS executable
                                                session[this.GetPSExecutablePathPropertyName()] = executablePath;

                                                // Installed location of Photoshop is the folder containing the executable.
                                                DirectoryInfo psFolder = System.IO.Directory.GetParent(executablePath);
                                                // Here the install root is the executable's own
                                                // folder. It is used both for the Locales search and
                                                // for the Plug-ins search.
                                                session[this.GetPhotoshopFolderPropertyName()] = psFolder.FullName;

                                                string psRoot = psFolder.FullName;

                                                // Must run before the language gate below, because
                                                // it writes the preferred-language property that is
                                                // compared with P.LanguageCode.
                                                FindCurrentLanguage(session, this.VersionName);
                                                FindSupportedLanguages(session, this.VersionName, psRoot);

                                                // Now find the plugins folder - this seems easier because of version sub-folders etc.
                                                string[] pluginFolders = Directory.GetDirectories(psRoot, "Plug-ins");
                                                // Only a direct child named Plug-ins counts. Without
                                                // it nothing after this point is written, the
                                                // installed property stays empty, and the check
                                                // after the block keeps Installed false.
                                                if (pluginFolders.Length == 1)
                                                {
                                                    string pluginFolder = pluginFolders[0];
                                                    GeneralSupport.Log(session, "Found plugin folder: '" + pluginFolder + "'.");
                                                    session[this.GetPluginFolderPropertyName()] = pluginFolder;

                                                    // check the current Photoshop UI language Code is equal to the Profile language code, 
                                                    // if so, do the installation; otherwise, asking user to choice the correct Photoshop UI language
                                                    string psUILanguageCode = session["P.LanguageCode"];
                                                    // Language gate: with P.LanguageCode empty, the
                                                    // version counts as installed. Otherwise
                                                    // P.LanguageCode must equal the preferred language,
                                                    // so "zh_CN" passes against a preferred "zh_CN" but
                                                    // fails against "en_CA". When IsUninstalling is "1",
                                                    // the flag is set regardless.
                                                    if (string.IsNullOrEmpty(psUILanguageCode) == false)
                                                    {
                                                        if (psUILanguageCode == session[GetPreferLanguageName(this.VersionName)])
                                                        {
                                                            session[this.GetInstalledPropertyName()] = kInstalled;
                                                        }
                                                        if(session["IsUninstalling"] == "1")
                                                        {
                                                            session[this.GetInstalledPropertyName()] = kInstalled;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        session[this.GetInstalledPropertyName()] = kInstalled;
                                                    }
                                                    // Set on every path through this block, but it only
                                                    // survives when the installed property was written
                                                    // above. On a language mismatch, the empty-property
                                                    // check below turns it back to false and the next
                                                    // entry is tried.
                                                    Installed = true;
                                                }
                                                else
                                                {
                                                    GeneralSupport.Log(session, "Unable to determine plugin folder.");
                                                }
                                            }
                                            else
                                            {
                                                if (binaryType.HasValue)
                                                {
                                                    GeneralSupport.Log(session, "Architecture is '" + binaryType.ToString() + "'.");
                                                }

                                                if (executableVersionInfo != null)
                                                {
                                                    GeneralSupport.Log(session, string.Format(CultureInfo.InvariantCulture, "Version is '{0}'.", executableVersionInfo.FileMajorPart));
                                                }

                                                // If one of those has a valid answer then we found something, we just didn't match on all criteria.
                                                if ((executableVersionInfo == null) && (binaryType.HasValue == false))
                                                {
                                                    GeneralSupport.Log(session, "Could not get any information about file.");
                                                }
                                            }
                                        }
                                        else
                                        {
                                            GeneralSupport.Log(session, this.VersionName + " candidate '" + executablePath + "' does not exist.");
                                        }
                                    }
                                    else
                                    {
                                        GeneralSupport.Log(session, "'" + hostHiveKeyPath + "' had no (default value).");
                                    }
                                }
                                else
                                {
                                    GeneralSupport.Log(session, "Count not open '" + hostHiveKeyPath + "'");
                                }
                            }
                        }
                        else
                        {
                            GeneralSupport.Log(session, "No CLSID key path found.");
                        }
                    }
                    else
                    {
                        GeneralSupport.Log(session, "Cannot open CLASSES root!");
                    }
                }

                // Session returns "" for an unset name, so this resets Installed whenever no pass
                // has written the installed flag. That includes a language mismatch that still set
                // Installed above.
                if (kNotInstalled == session[this.GetInstalledPropertyName()])
                {
                    GeneralSupport.Log(session, this.VersionName + " was not installed.");
                    this.Installed = false;
                }

                // Ends the search at the first entry whose installed flag is set. Properties
                // written by failed entries remain in the session.
                if (this.Installed)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Make sure firewall permissions are turned on for the Photoshop version of the product.
        /// </summary>
        /// <param name="session"></param>
        public override void EnableFirewallOnInstalled(Session session)
        {
            // Add firewall rule.
            if (kNotInstalled != session[this.GetInstalledPropertyName()])
            {
                // Runs only when CheckIfInstalled wrote a non-empty installed flag. The rule name
                // is fixed per version, so an existing rule ends the method before anything is
                // added.
                string psFireWallRule = this.GetPSFireWallRuleName();
                if (this.CheckFirewallRuleExists(session, psFireWallRule))
                {
                    // Already exists
                    return;
                }

                // The path stored by CheckIfInstalled on success. Inbound and outbound rules share
                // this one name and path.
                string applicationPath = session[this.GetPSExecutablePathPropertyName()];

                // Add inbound and outbound.
                AddFirewallRuleExists(session, psFireWallRule, "in", applicationPath);
                AddFirewallRuleExists(session, psFireWallRule, "out", applicationPath);
            }
        }

        /// <summary>
        /// Each getter builds a session name from VersionName, so "PSCC2024" gives
        /// "PS_PSCC2024_INSTALLED" and "D.PSCC2024_Plugin". Writers and readers in this class use
        /// the same getter.
        /// </summary>
        private string GetInstalledPropertyName()
        {
            return "PS_" + this.VersionName + "_INSTALLED";
        }

        private string GetPluginFolderPropertyName()
        {
            return "D." + this.VersionName + "_Plugin";
        }

        private string GetPhotoshopFolderPropertyName()
        {
            return "D." + this.VersionName + "_Photoshop";
        }

        /// <summary>
        /// The static helpers take the version code explicitly: ("PSCC2024", "en_CA") gives
        /// "P.PSCC2024_en_CA_Exists". The two helpers below give "P.PSCC2024_Current_Language" and
        /// "P.PSCC2024_Prefer_Language".
        /// </summary>
        private static string GetLanguagePropertyName(string psCode, string languageCode)
        {
            return "P." + psCode + "_" + languageCode + "_Exists";
        }

        private static string GetCurrentLanguageName(string psCode)
        {
            return "P." + psCode + "_Current_Language";
        }

        private static string GetPreferLanguageName(string psCode)
        {
            return "P." + psCode + "_Prefer_Language";
        }

        private string GetSupportedMinorVersionPropertyName()
        {
            return "D." + this.VersionName + "_Supported_Minor_Version";
        }

        /// <summary>
        /// CheckIfNeedTbbFiles builds this name and the sub-minor one from string literals rather
        /// than calling these getters, so the two places must be kept identical.
        /// </summary>
        private string GetInstalledMinorVersionPropertyName()
        {
            return "D." + this.VersionName + "_Installed_Minor_Version";
        }

        private string GetInstalledSubMinorVersionPropertyName()
        {
            return "D." + this.VersionName + "_Installed_SubMinor_Version";
        }

        private string GetPSExecutablePathPropertyName()
        {
            return "D." + this.VersionName + "_Executable_Path";
        }

        private string GetPSFireWallRuleName()
        {
            // The firewall rule's name. Changing it means existing rules are no longer found, so
            // duplicates would be added.
            return "GeographicImager of " + this.VersionName;
        }

        /// <summary>
        /// Gets the current language of Photoshop.
        /// </summary>
        /// <param name="psCode">Shorthand for photoshop version e.g. "CS5".</param>
        public static void FindCurrentLanguage(Session session, string psCode)
        {
            GeneralSupport.Log(session, "Finding current langauges for '" + psCode + "'...");
            // The preference defaults to en_CA before any registry read, so it has a value even
            // when the per-user key or language value is missing.
            session[GetPreferLanguageName(psCode)] = "en_CA";
            using (RegistryKey currentUser = RegistryExtensions.OpenBaseKey(RegistryHive.CurrentUser, RegistryExtensions.RegistryHiveType.X64))
            {
                if (currentUser != null)
                {
                    //HKCU\Software\Adobe\Photoshop\110.0\uiLanguageKey
                    foreach (GuidInfo guidInfo in GuidInfo.GetSupportedGuidInfo())
                    {
                        // Only the GuidInfo whose Code equals the version name is read, using a
                        // case-sensitive comparison. "PSCC2024" reads the per-user key ending in
                        // RegNumber "180.0" and the value named "uiLanguageKey 2024".
                        if (guidInfo.Code.Equals(psCode))
                        {
                            string addressInfo = "Software\\Adobe\\Photoshop\\" + guidInfo.RegNumber;
                            using (RegistryKey address = currentUser.OpenSubKey(addressInfo))
                            {
                                if (address != null)
                                {
                                    // The value is used only when it is a string. Absence or any
                                    // other type leaves the current language unset and the
                                    // preference at its default.
                                    string current_language = address.GetValue(guidInfo.RegLanguage) as string;

                                    if (current_language != null)
                                    {
                                        session[GetCurrentLanguageName(psCode)] = current_language;

                                        // Only zh_CN maps to a zh_CN preference. Every other UI
                                        // language, such as "de_DE", falls back to en_CA, while
                                        // the raw value is still kept as the current language.
                                        if (current_language == "zh_CN")
                                        {
                                            session[GetPreferLanguageName(psCode)] = "zh_CN";
                                        }
                                        else
                                        {
                                            session[GetPreferLanguageName(psCode)] = "en_CA";
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds supported languages of Photoshop.
        /// </summary>
        /// <param name="psCode">Shorthand for photoshop version e.g. "CS5".</param>
        /// <param name="psRoot">Folder containing the Photoshop executable.</param>
        public static void FindSupportedLanguages(Session session, string psCode, string psRoot)
        {
            GeneralSupport.Log(session, "Finding installed langauges for '" + psCode + "'...");

            DirectoryInfo PSFolder = new DirectoryInfo(psRoot);
            GeneralSupport.Log(session, "Checking '" + PSFolder.FullName + "' for Locales ");
            // Only a direct child named Locales is looked for, and the first match is used.
            // Without it, no language-exists property is written.
            DirectoryInfo[] localeFolders = PSFolder.GetDirectories(kLocalesFolderName);
            DirectoryInfo localesFolder = null;
            if (localeFolders.Length != 0)
            {
                localesFolder = localeFolders[0];
            }
            if (localesFolder != null)
            {
                GeneralSupport.Log(session, "Polling '" + localesFolder.FullName + "' subfolders...");
                // Maps locale folder names to the language codes the installer distinguishes. The
                // listed English variants all collapse to en_CA, so an en_GB folder sets
                // P.<code>_en_CA_Exists, and several folders may write the same property.
                Dictionary<string, string> languageMapping = new Dictionary<string, string>
                {
                    {"en_CA", "en_CA"},
                    {"en_US", "en_CA"},
                    // AE, GB & IL defined per https://techcommunity.microsoft.com/t5/windows-3rd-party-centric-tips-and/defining-language-and-locale-for-maximum-application-compatibility/ba-p/865188
                    {"en_AE", "en_CA"}, // Arabic Peninsula - GCC Arabic 
                    {"en_GB", "en_CA"}, // United Kingdom - British English
                    {"en_IL", "en_CA"}, // Israel - Hebrew
                    {"zh_CN", "zh_CN"}
                };

                foreach (DirectoryInfo info in localesFolder.GetDirectories())
                {
                    GeneralSupport.Log(session, "Check Locales subfolder '" + info.Name + "' ...");
                    // Dictionary lookup uses the default case-sensitive comparer, so a folder
                    // named "EN_US" or any unlisted locale is skipped.
                    if (languageMapping.ContainsKey(info.Name))
                    {
                        session[GetLanguagePropertyName(psCode, languageMapping[info.Name])] = kInstalled;
                    }
                }
            }
            else
            {
                GeneralSupport.Log(session, "Unable to find Locales folder in '" + PSFolder.FullName + "'!");
            }
        }

        /// <summary>
        /// Checks whether TBB files need to be copied.
        /// </summary>
        /// <param name="session">Installer session.</param>
        /// <param name="psCode">Version code e.g. "PSCC2022".</param>
        public static bool CheckIfNeedTbbFiles(Session session, string psCode)
        {
            // Only PSCC2022 is gated. Every other code returns true without reading the session.
            if (psCode.Equals("PSCC2022"))
            {
                // Parses the minor and build parts that CheckIfInstalled stored for this code. If
                // they were never stored, Session returns "" and Int32.Parse throws a
                // FormatException.
                int installedMinorVersion = Int32.Parse(session["D."+psCode+"_Installed_Minor_Version"]);
                int installedSubMinorVersion = Int32.Parse(session["D."+psCode+"_Installed_SubMinor_Version"]);
                GeneralSupport.Log(session, string.Format(CultureInfo.InvariantCulture, "version {0}.{1}", installedMinorVersion, installedSubMinorVersion));

                // Requires version 4.1 or later: minor 3 with any build, and 4.0, return false.
                // 4.1 and 5.0 return true, since any minor above 4 passes both tests.
                if (installedMinorVersion < 4) return false;
                if (installedMinorVersion == 4 && installedSubMinorVersion < 1) return false;

                return true;
            }
            
            return true;
        }
    }
}
