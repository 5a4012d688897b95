/*
 * Detects one version of a 64-bit host application for the installer and records where it lives in
 * the shared Session property bag. CheckIfInstalled takes each configured CLSID or ProgId entry
 * and resolves it through the classes root to a LocalServer32 executable path. It checks that
 * file's architecture and major version, derives the install root and plugin folder, and stores
 * them under property names built from VersionName. EnableFirewallOnInstalled reads the installed
 * flag and executable path back from those properties, so it must run after CheckIfInstalled in
 * the same session.
 */
namespace InstallerSupport
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using Microsoft.Win32;

    /// <summary>
    /// Information about an installation of Illustrator.
    /// </summary>
    internal partial class IllustratorInstallationInfo : InstallationInfo
    {
        /// <summary>
        /// Value written for the installed flag. kNotInstalled is the empty string because Session
        /// returns "" for a name that was never set, so an unset flag reads the same as not
        /// installed.
        /// </summary>
        private const string kInstalled = "1";
        private const string kNotInstalled = "";

        /// <summary>
        /// Registry entries tried in order. Each is either a braced CLSID or a ProgId whose CLSID
        /// subkey names one.
        /// </summary>
        private string[] ClsidKeyAddressList;
        /// <summary>
        /// Must equal the executable's FileMajorPart for a match. SupportedMinorVersion is only
        /// copied into the session and is never compared here.
        /// </summary>
        private int Version;
        private int SupportedMinorVersion;

        private const string kCodeFieldName = "code";
        private const string kLanguageCodeFieldName = "language_code";
        private const string kGuidFieldName = "guid";
        private const string kVersionFieldName = "version";
        private const string kSupportedMinorVersionFieldName = "supported_minor_version";
        private const string kGraphicStylesFolderFieldName = "graphic_styles_folder";
        private const string kSymbolsFolderFieldName = "symbols_folder";
        private const string kSwatchesFolderFieldName = "swatches_folder";

        private const string kSupportedVersionsTableName = "SupportedVersions";
        private const string kSupportedLanguagesTableName = "SupportedLanguages";

        private const string kPathNotSpecified = @"C:\";
        private const string kPresetsFolderName = "Presets";
        private const string kShortcutsKeyName = "Shortcuts";
        private const string kProductNameKeyName = "NAME";
        private const string kProductVersionKeyName = "VERSION";
        private const string kMPInstallerKeyName = "Installer";

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="versionName">Version name e.g. "CS4".</param>
        /// <param name="guidKeyAddress">Registry address for GUID for CLSID e.g. "{6B964EA6-BA21-11D3-9180-00A0C9065DBA}".</param>
        /// <param name="version">Version (major version) e.g. 14.</param>
        /// <param name="supportedMinorVersion">Supported minor version e.g. 1.</param>
        public IllustratorInstallationInfo(string versionName, string guidKeyAddress, int version, int supportedMinorVersion)
            :
            base(versionName)
        {
            // As with Photoshop, entries are split on commas and trimmed.
            this.ClsidKeyAddressList = Array.ConvertAll(guidKeyAddress.Split(','), entry => entry.Trim());
            this.Version = version;
            this.SupportedMinorVersion = supportedMinorVersion;
        }

        /// <summary>
        /// Check if this version of Illustrator is installed, if so set the included
        /// version info accordingly.
        /// </summary>
        /// <param name="session">Installer session.</param>
        public override void CheckIfInstalled(Session session)
        {
            GeneralSupport.Log(session, "Checking if " + this.VersionName + " is installed...");
            // Reset first so a repeated call starts from not installed. Only the success path
            // further down sets it back to true.
            this.Installed = false;

            // One handle to the classes root, opened with the X64 hive type, serves every entry in
            // the loop and is disposed once all of them are done.
            using (RegistryKey classesRoot = RegistryExtensions.OpenBaseKey(RegistryHive.ClassesRoot, RegistryExtensions.RegistryHiveType.X64))
            {
                if (classesRoot != null)
                {
                    foreach (string clsidKeyAddress in this.ClsidKeyAddressList)
                    {
                        string hostHiveKeyPath = string.Empty;

                        // A braced entry is already a CLSID, so "{GUID}" gives
                        // "CLSID\{GUID}\LocalServer32". Anything else is treated as a ProgId and
                        // resolved through the default value of its CLSID subkey.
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
                                    // The ProgId's CLSID default value is formatted with the
                                    // invariant culture. A ProgId "X.App.1" whose CLSID key holds
                                    // "{GUID}" therefore yields the same path as the braced entry
                                    // "{GUID}".
                                    hostHiveKeyPath = string.Format(System.Globalization.CultureInfo.InvariantCulture, "CLSID\\{0}\\LocalServer32", clsidOpen.GetValue(null));
                                }
                                else
                                {
                                    GeneralSupport.Log(session, "Cannot find CLSID key '" + clsidKeyAddress + "'!");
                                }
                            }
                        }

                        // An empty path means the ProgId could not be resolved. That entry is
                        // logged and the loop goes on to the next one.
                        if (string.IsNullOrEmpty(hostHiveKeyPath) == false)
                        {
                            // HKEY_CLASSES_ROOT\Wow6432Node\CLSID\{6B964EA6-BA21-11D3-9180-00A0C9065DBA}\LocalServer32\(Default)
                            using (RegistryKey applicationPath = classesRoot.OpenSubKey(hostHiveKeyPath))
                            {
                                if (applicationPath != null)
                                {
                                    // The default value of LocalServer32 is the server command
                                    // line, which may carry switches after the executable path.
                                    object name = applicationPath.GetValue(null);

                                    if (name != null)
                                    {
                                        string executablePath = name.ToString();

                                        // Remove /Automation from the end (typically added to AI automation, causing other tools to error)
                                        int location = executablePath.ToLower().IndexOf("/automation");
                                        // IndexOf runs on a lowercased copy, so the match ignores
                                        // case: "C:\App\app.exe /Automation" is cut to
                                        // "C:\App\app.exe". A match at index 0 is left in place
                                        // because the test is strictly greater than zero.
                                        if (location > 0)
                                        {
                                            executablePath = executablePath.Substring(0, location).Trim();
                                        }

                                        GeneralSupport.Log(session, "Found " + this.VersionName + " candidate in registry at '" + executablePath + "'");

                                        // Check if it exists.
                                        if (File.Exists(executablePath))
                                        {
                                            FileVersionInfo executableVersionInfo = FileVersionInfo.GetVersionInfo(executablePath);
                                            GeneralSupport.BinaryType? binaryType = GeneralSupport.GetBinaryType(executablePath);
                                            // All three tests must pass: the file must report a
                                            // 64-bit binary type, have version info, and have a
                                            // major part equal to Version. Any failure only logs
                                            // what was learned and leaves Installed false for this
                                            // entry.
                                            if (binaryType.HasValue &&
                                                (binaryType == GeneralSupport.BinaryType.SCS_64BIT_BINARY) &&
                                                (executableVersionInfo != null) &&
                                                (executableVersionInfo.FileMajorPart == this.Version))
                                            {
                                                GeneralSupport.Log(session, string.Format(System.Globalization.CultureInfo.InvariantCulture, "Version of Illustrator is '{0}'; Minor Version is '{1}'; 64-bit.", executableVersionInfo.FileVersion, executableVersionInfo.FileMinorPart));
                                                GeneralSupport.Log(session, string.Format(System.Globalization.CultureInfo.InvariantCulture, "Supported minor version '{0}'.", this.SupportedMinorVersion));

                                                // Save supported minor version.
                                                session[this.GetSupportedMinorVersionPropertyName()] = this.SupportedMinorVersion.ToString();

                                                // Save installed minor version.
                                                session[this.GetInstalledMinorVersionPropertyName()] = executableVersionInfo.FileMinorPart.ToString();

                                                // Get installed location of Illustrator e.g. "..\Adobe Illustrator CS5\Support Files\Contents\Windows\Illustrator.exe"
                                                // Go up three directories to e.g. "..\Adobe Illustrator CS5".
                                                DirectoryInfo illustratorFolder = System.IO.Directory.GetParent(executablePath);
                                                // This property holds the folder that directly
                                                // contains the executable, not the install root
                                                // computed below. It is written before the plugin
                                                // check, so it stays set even if that check later
                                                // fails.
                                                session[this.GetIllustratorFolderPropertyName()] = illustratorFolder.FullName;
                                                illustratorFolder = illustratorFolder.Parent;
                                                illustratorFolder = illustratorFolder.Parent;
                                                // Trace for "R\Support
                                                // Files\Contents\Windows\app.exe": the parent is
                                                // "R\Support Files\Contents\Windows". Two Parent
                                                // steps reach "R\Support Files", and one more gives
                                                // "R" as the root.
                                                string illustratorRoot = illustratorFolder.Parent.FullName;

                                                // Called before the plugin search, so its work
                                                // happens even when no plugin folder is found and
                                                // the version ends up not installed.
                                                FindSupportedLanguages(session, this.VersionName, illustratorRoot);

                                                // Now find the plugins folder - this seems easier because of version sub-folders etc.
                                                string[] pluginFolders = Directory.GetFiles(illustratorRoot, "3D.aip", SearchOption.AllDirectories);
                                                // Exactly one match is required. Zero or several
                                                // hits leave the installed flag and executable path
                                                // unset, so EnableFirewallOnInstalled later skips
                                                // this version.
                                                if (pluginFolders.Length == 1)
                                                {
                                                    string pluginFeatureFolder = System.IO.Directory.GetParent(pluginFolders[0]).Parent.FullName;

                                                    GeneralSupport.Log(session, "Found plugin folder: '" + pluginFeatureFolder + "'.");
                                                    session[this.GetPluginFolderPropertyName()] = pluginFeatureFolder;

                                                    // The installed flag is written only here, together
                                                    // with the executable path that the firewall step
                                                    // reads back.
                                                    session[this.GetInstalledPropertyName()] = kInstalled;
                                                    session[this.GetAIExecutablePathPropertyName()] = executablePath;
                                                    this.Installed = true;
                                                }
                                                else
                                                {
                                                    GeneralSupport.Log(session, "Unable to determine plugin folder.");
                                                }
                                            }
                                            else
                                            {
                                                // Mismatch diagnostics: each fact that could be read
                                                // is logged, so the log shows whether architecture
                                                // or version ruled the candidate out.
                                                if (binaryType.HasValue)
                                                {
                                                    GeneralSupport.Log(session, "Architecture is '" + binaryType.ToString() + "'.");
                                                }

                                                if (executableVersionInfo != null)
                                                {
                                                    GeneralSupport.Log(session, string.Format(System.Globalization.CultureInfo.InvariantCulture, "Version is '{0}'.", executableVersionInfo.FileMajorPart));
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
                                    GeneralSupport.Log(session, "Cannot open executable key '" + hostHiveKeyPath + "'");
                                }
                            }
                        }
                        else
                        {
                            GeneralSupport.Log(session, "No CLSID key path found.");
                        }


                        // Stops at the first entry that completes detection. Later entries are
                        // consulted only when earlier ones fail, though properties written by a
                        // failed entry stay in the session.
                        if (this.Installed)
                        {
                            return;
                        }
                    }
                }
                else
                {
                    GeneralSupport.Log(session, "Cannot open CLASSES root!");
                }
            }
        }

        /// <summary>
        /// Make sure firewall permissions are turned on for the AI-version of the product.
        /// </summary>
        /// <param name="session"></param>
        public override void EnableFirewallOnInstalled(Session session)
        {
            // Add AI firewall rule.
            if (kNotInstalled != session[this.GetInstalledPropertyName()])
            {
                // Skipped unless CheckIfInstalled wrote the installed flag, because Session
                // returns "" for unset names. The rule name is fixed per version, so an existing
                // rule is found and not added again.
                string aiFireWallRule = this.GetAIFireWallRuleName();
                if (this.CheckFirewallRuleExists(session, aiFireWallRule))
                {
                    // Already exists
                    return;
                }

                // Read from the property CheckIfInstalled stored on success. One rule name covers
                // both directions for that single executable path.
                string applicationPath = session[this.GetAIExecutablePathPropertyName()];

                // Add inbound and outbound.
                AddFirewallRuleExists(session, aiFireWallRule, "in", applicationPath);
                AddFirewallRuleExists(session, aiFireWallRule, "out", applicationPath);
            }
        }

        /// <summary>
        /// Each getter builds a session property name from VersionName, so "X" gives
        /// "AI_X_INSTALLED". Writers and readers in this class share the same getter, so both sides
        /// change together.
        /// </summary>
        private string GetInstalledPropertyName()
        {
            return "AI_" + this.VersionName + "_INSTALLED";
        }

        private string GetPluginFolderPropertyName()
        {
            return "D." + this.VersionName + "_Plugin";
        }

        private string GetIllustratorFolderPropertyName()
        {
            return "D." + this.VersionName + "_Illustrator";
        }

        /// <summary>
        /// The static helpers take the version code explicitly: ("X", "en_US", "Symbols") gives
        /// "P.X_en_US_Symbols_Exists", and its folder counterpart gives "D.X_en_US_Symbols".
        /// </summary>
        private static string GetLanguagePropertyName(string aiCode, string languageCode, string styleTypeName)
        {
            return "P." + aiCode + "_" + languageCode + "_" + styleTypeName + "_Exists";
        }

        private static string GetLanguageFolderPropertyName(string aiCode, string languageCode, string styleTypeName)
        {
            return "D." + aiCode + "_" + languageCode + "_" + styleTypeName;
        }

        private string GetSupportedMinorVersionPropertyName()
        {
            return "D." + this.VersionName + "_Supported_Minor_Version";
        }

        private string GetInstalledMinorVersionPropertyName()
        {
            return "D." + this.VersionName + "_Installed_Minor_Version";
        }

        /// <summary>
        /// Same pattern as the executable path property in the other installation class, so two
        /// objects with the same VersionName would share one "D.&lt;name&gt;_Executable_Path"
        /// entry.
        /// </summary>
        private string GetAIExecutablePathPropertyName()
        {
            return "D." + this.VersionName + "_Executable_Path";
        }

        /// <summary>
        /// The rule name depends only on VersionName. CheckFirewallRuleExists and
        /// AddFirewallRuleExists must both get this same string to see each other's rule.
        /// </summary>
        private string GetAIFireWallRuleName()
        {
            return "MAPublisher of " + this.VersionName;
        }

        /// <summary>
        /// Looks for the Presets folder of Illustrator.
        /// </summary>
        /// <param name="aiCode">Shorthand for illustrator version e.g. "CS4".</param>
        /// <param name="illustratorRoot">Root of Illustrator e.g. c:\program files (x86)\adobe\adobe illustrator cs5\</param>
        public static void FindSupportedLanguages(Session session, string aiCode, string illustratorRoot)
        {
            GeneralSupport.Log(session, "Finding installed langauges for '" + aiCode + "'...");

            // GetDirectories with a literal name matches only direct children called Presets. When
            // there is none, presetsFolder stays null.
            DirectoryInfo illustratorFolder = new DirectoryInfo(illustratorRoot);
            GeneralSupport.Log(session, "Checking '" + illustratorFolder.FullName + "' for Presets folder...");
            DirectoryInfo[] presetFolders = illustratorFolder.GetDirectories(kPresetsFolderName);
            DirectoryInfo presetsFolder = null;

            if (presetFolders.Length != 0)
            {
                presetsFolder = presetFolders[0];
            }
        }
    }
}
