/*
 * Helpers shared by the installer's custom actions: session logging, registry lookups through the
 * 64-bit view, tool detection, a message box configured from properties, and cleanup or migration
 * of the per-user data folder. Most methods read their inputs from session properties and report
 * back by setting other properties, so those inputs must be set before the call. The registry
 * helpers open a base key, find a product key and pass each matching key to a callback inside a
 * using block, so a callback must not keep the key after it returns. DetectFme logs its failures
 * instead of throwing; the data-folder helpers either return false or let file exceptions reach
 * the caller.
 */
using System;
using System.Diagnostics;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System.IO;
using System.Windows.Forms;
using Utils;
using Utils.MessageBoxExLib;

namespace InstallerSupport
{
    internal class GeneralSupport
    {
        /// <summary>
        /// Opens HKCU\Software\Evviza\&lt;productName&gt; in the 64-bit view for writing and runs
        /// the callback only if the key exists; a missing key is logged, not created.
        /// </summary>
        public static void ProcessCurrentUserProductKey(Session session, string productName, Action<RegistryKey> callback)
        {
            // The base key is requested in the X64 view and writable, because the callback may set
            // or delete values. A null result is only logged.
            using (var currentUserKey = RegistryExtensions.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, RegistryExtensions.RegistryHiveType.X64, true))
            {
                if (currentUserKey != null) // x64
                {
                    string productKeyName = @"Software\Evviza\" + productName;
                    using (var productKey = currentUserKey.OpenSubKey(productKeyName, true))
                    {
                        if (productKey != null)
                        {
                            callback(productKey);
                        }
                        else
                        {
                            Log(session, "Unable to open " + productKeyName + "!");
                        }
                    }
                }
                else
                {
                    Log(session, "Unable to open 64-bit HKEY_CURRENT_USER!");
                }
            }
        }

        /// <summary>
        /// Session properties filled by DetectFme: the path of the last matching build in
        /// enumeration order, and "1" once any build was found.
        /// </summary>
        private const string kFmePathPropertyName = "D.FmePath";
        private const string kFmeDetectedPropertyName = "P.FmeDetected";

        /// <summary>
        /// These values match the Windows SCS_* binary type constants. GetBinaryType below returns
        /// only the 32-bit or 64-bit member, or null.
        /// </summary>
        public enum BinaryType : uint
        {
            SCS_32BIT_BINARY = 0,
            SCS_64BIT_BINARY = 6,
            SCS_DOS_BINARY = 1,
            SCS_OS216_BINARY = 5,
            SCS_PIF_BINARY = 3,
            SCS_POSIX_BINARY = 4,
            SCS_WOW_BINARY = 2
        }

        /// <summary>
        /// Writes analytics_enabled="true" under the current user's product key when the user opted
        /// in, and otherwise removes that value. A user opts in with the exit-dialog checkbox, or
        /// with P.EnableAnalytics=1 when UILevel is not 2. For example, a run with UILevel 2 and
        /// P.EnableAnalytics=1 but no checkbox value removes it.
        /// </summary>
        internal static void EnableAnalytics(Session session)
        {
            ProcessCurrentUserProductKey(
                session, 
                session["P.ProductName"],
                key =>
                {
                    // We don't get the property of "WIXUI_EXITDIALOGOPTIONALCHECKBOX" if the UILevel is "2" (not complete UI)
                    if ((session["WIXUI_EXITDIALOGOPTIONALCHECKBOX"] == "1") || ((session["UILevel"] != "2") && (session["P.EnableAnalytics"] == "1")))
                    {
                        key.SetValue("analytics_enabled", "true");
                    }
                    else
                    {
                        // The value names are checked first because RegistryKey.DeleteValue(name)
                        // throws when the value does not exist. The loop stops after its single
                        // delete.
                        string[] valueNames = key.GetValueNames();
                        foreach (var item in valueNames)
                        {
                            if ("analytics_enabled" == item)
                            {
                                key.DeleteValue("analytics_enabled");
                                break;
                            }
                        }
                    }
                });
        }

        /// <summary>
        /// Reads the PE header's machine field. The 32-bit little-endian integer at 0x3C is the
        /// offset of the "PE\0\0" signature, and the 16-bit machine code follows it: 0x014C maps to
        /// 32-bit and 0x8664 to 64-bit. A file that is too short, lacks the signature or has any
        /// other machine code gives null. Exceptions from opening the file reach the caller.
        /// </summary>
        public static BinaryType? GetBinaryType(string path)
        {
            int headerOffset;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                stream.Seek(0x3c, SeekOrigin.Begin);
                using (var reader = new BinaryReader(stream))
                {
                    // Each read is preceded by a length check, so a truncated file returns null
                    // instead of throwing EndOfStreamException.
                    if (stream.Position + 4 > stream.Length) return null;
                    headerOffset = reader.ReadInt32();
                    // FileStream allows seeking past the end, which is why the next check compares
                    // the position with the length.
                    stream.Seek(headerOffset, SeekOrigin.Begin);
                    if (stream.Position + 4 > stream.Length) return null;
                    if (reader.ReadUInt32() != 0x00004550u) /* PE\0\0, little-endian */
                        return null;
                    if (stream.Position + 2 > stream.Length) return null;
                    switch (reader.ReadUInt16())
                    {
                        case 0x014c:
                            return BinaryType.SCS_32BIT_BINARY;
                        case 0x8664:
                            return BinaryType.SCS_64BIT_BINARY;
                        default:
                            return null;
                    }
                }
            }
        }

        /// <summary>
        /// For example, "2021" gives "P.Fme2021Found".
        /// </summary>
        private static string GetFmeVersionPropertyName(string VersionName)
        {
            return "P.Fme" + VersionName + "Found";
        }

        /// <summary>
        /// Scans every subkey of the BUILD key in the 64-bit HKLM view. Each subkey whose FME_HOME
        /// folder holds the executable sets a per-version property and overwrites D.FmePath, so the
        /// last match wins the path. Any exception ends the scan and is only logged, so the caller
        /// never sees it.
        /// </summary>
        public static void DetectFme(Session session)
        {
            Log(session, "Detecting FME...");
            try
            {
                using (var localMachine = RegistryExtensions.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryExtensions.RegistryHiveType.X64, false))
                {
                    if (localMachine != null) // x64
                    {
                        using (var buildKey = localMachine.OpenSubKey("SOFTWARE\\Safe Software Inc.\\Feature Manipulation Engine\\BUILD"))
                        {
                            if (buildKey != null)
                            {
                                var subKeys = buildKey.GetSubKeyNames();
                                if (subKeys != null && subKeys.Length > 0)
                                {
                                    foreach (var name in subKeys)
                                    {
                                        using (var subKey = buildKey.OpenSubKey(name))
                                        {
                                            if (subKey != null)
                                            {
                                                var home = subKey.GetValue("FME_HOME");
                                                if (home != null)
                                                {
                                                    var fmePath = home.ToString();
                                                    var exeInfo = new FileInfo(fmePath + "\\fme.exe");
                                                    if (exeInfo.Exists)
                                                    {
                                                        var fmeVersion = FileVersionInfo.GetVersionInfo(exeInfo.FullName);
                                                        // Version numbers are of the format of "2021.0.1.0"
                                                        if (fmeVersion.ProductName.StartsWith("FME(R) 2021."))
                                                        {
                                                            // A product name with the 2021 prefix always maps to
                                                            // P.Fme2021Found. Other builds use FileMajorPart, so
                                                            // a file version of 2022.1.0.0 gives P.Fme2022Found.
                                                            session[GetFmeVersionPropertyName("2021")] = "1";
                                                        } else {
                                                            session[GetFmeVersionPropertyName(fmeVersion.FileMajorPart.ToString())] = "1";
                                                        }
                                                        session[kFmePathPropertyName] = fmePath;
                                                        session[kFmeDetectedPropertyName] = "1";
                                                        Log(session, "FME found at '" + home.ToString() + "'.");
                                                    } else
                                                    {
                                                        Log(session, "FME executable '" + exeInfo.FullName + "' was not found!");
                                                    }
                                                } else
                                                {
                                                    Log(session, "Registry value 'SOFTWARE\\Safe Software Inc.\\Feature Manipulation Engine\\BUILD\\FME_HOME' was not found!");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                Log(session, "Unable to open key 'SOFTWARE\\Safe Software Inc.\\Feature Manipulation Engine\\BUILD'!");
                            }
                        }
                    }
                    else
                    {
                        Log(session, "Unable to open HKLM!");
                    }
                }
            }
            catch (Exception e)
            {
                Log(session, "Unable to find FME: " + e.Message);
            }

            // An unset session property reads as the empty string, so this is true only when no
            // subkey supplied a path whose executable exists.
            if (string.Empty == session[kFmePathPropertyName])
            {
                Log(session, "No FME installation was found.");
            }
        }

        /// <summary>
        /// Runs the callback for every subkey of HKLM\SOFTWARE\Evviza\&lt;productName&gt; whose
        /// Version value equals productVersion exactly; subkeys are opened writable only when
        /// requested.
        /// </summary>
        public static void ProcessRegistryKeysForVersion(Session session, string productName, string productVersion, Action<RegistryKey> callback, bool writeable = false)
        {
            var keyPath = @"SOFTWARE\Evviza\" + productName;
            Log(session, @"Opening key 'HKLM\" + keyPath + "'");
            using (var localMachine = RegistryExtensions.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryExtensions.RegistryHiveType.X64, true))
            {
                // The product key is opened read-only even though the base key is writable; the
                // writeable flag separately decides how each version subkey is opened. A null base
                // key short-circuits through ?. and the using accepts null. The callback runs once
                // per matching subkey, so it can run more than once.
                using (var productKey = localMachine?.OpenSubKey(keyPath, false))
                {
                    if (productKey != null)
                    {
                        foreach (var name in productKey.GetSubKeyNames())
                        {
                            using (var subKey = productKey.OpenSubKey(name, writeable))
                            {
                                if (subKey != null)
                                {
                                    var version = subKey.GetValue("Version", null) as string;
                                    // The comparison is an exact string match: "1.2" does not
                                    // match "1.2.0". A missing or non-string Version value never
                                    // matches.
                                    if (!string.IsNullOrEmpty(version) && (version == productVersion))
                                    {
                                        Log(session, "Found installation of '" + productName + " " + version + "' @ '" + name + "'.");
                                        callback(subKey);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Posts an Info message to the installer log. Field 0 holds the format template "[1]",
        /// which the installer expands to the text in field 1.
        /// </summary>
        public static void Log(Session session, string message)
        {
            using (Record record = new Record(2))
            {
                record[0] = "[1]";
                record[1] = message;
                session.Message(InstallMessage.Info, record);
            }
        }

        /// <summary>
        /// Uses the same record layout as Log, posted as a Warning message.
        /// </summary>
        public static void Warning(Session session, string message)
        {
            using (Record record = new Record(1))
            {
                record[0] = "[1]";
                record[1] = message;
                session.Message(InstallMessage.Warning, record);
            }
        }

        /// <summary>
        /// Uses the same record layout as Log, posted as an Error message.
        /// </summary>
        public static void Error(Session session, string message)
        {
            using (Record record = new Record(1))
            {
                record[0] = "[1]";
                record[1] = message;
                session.Message(InstallMessage.Error, record);
            }
        }

        /// <summary>
        /// Shows a dialog built from session properties and writes the pressed button back to
        /// MessageBoxResult. A caller sets MessageBoxContent, MessageBoxType, MessageBoxButtons and
        /// the optional link properties first, then reads the result. Unknown type or buttons
        /// values fall back to Information and OK.
        /// </summary>
        public static void ShowMessageBox(Session session)
        {
            string messageBoxContent = session["MessageBoxContent"];
            string messageBoxLinkText = session["MessageBoxLinkText"];
            string messageBoxLinkUrl = session["MessageBoxLinkUrl"];

            string messageBoxType = session["MessageBoxType"];
            MessageBoxExIcon icon;
            switch (messageBoxType)
            {
                case "Information":
                    icon = MessageBoxExIcon.Information;
                    break;
                case "Warning":
                    icon = MessageBoxExIcon.Warning;
                    break;
                case "Error":
                    icon = MessageBoxExIcon.Error;
                    break;
                default:
                    icon = MessageBoxExIcon.Information;
                    break;
            }
            string messageBoxButtons = session["MessageBoxButtons"];
            MessageBoxButtons buttons;
            switch (messageBoxButtons)
            {
                case "OK":
                    buttons = MessageBoxButtons.OK;
                    break;
                case "YesNo":
                    buttons = MessageBoxButtons.YesNo;
                    break;
                case "OKCancel":
                    buttons = MessageBoxButtons.OKCancel;
                    break;
                case "YesNoCancel":
                    buttons = MessageBoxButtons.YesNoCancel;
                    break;
                case "RetryCancel":
                    buttons = MessageBoxButtons.RetryCancel;
                    break;
                case "AbortRetryIgnore":
                    buttons = MessageBoxButtons.AbortRetryIgnore;
                    break;
                default:
                    buttons = MessageBoxButtons.OK;
                    break;
            }


            var messageBoxEx = MessageBoxExManager.CreateMessageBox(null);
            messageBoxEx.Caption = session["P.ProductName"];
            messageBoxEx.Text = messageBoxContent;
            // A link is added only when both its text and its URL are non-empty.
            if (!string.IsNullOrEmpty(messageBoxLinkText) && !string.IsNullOrEmpty(messageBoxLinkUrl))
            {
                messageBoxEx.SetWordLink(messageBoxLinkText, messageBoxLinkUrl);
            }
            messageBoxEx.AddButtons(buttons);
            messageBoxEx.Icon = icon;

            // Show returns the pressed button's name as a string. A result not listed here leaves
            // MessageBoxResult as it was, and a returned "Ok" is stored as "OK".
            switch (messageBoxEx.Show())
            {
                case "Yes":
                    session["MessageBoxResult"] = "Yes";
                    break;

                case "No":
                    session["MessageBoxResult"] = "No";
                    break;

                case "Cancel":
                    session["MessageBoxResult"] = "Cancel";
                    break;

                case "Ignore":
                    session["MessageBoxResult"] = "Ignore";
                    break;

                case "Retry":
                    session["MessageBoxResult"] = "Retry";
                    break;

                case "Ok":
                    session["MessageBoxResult"] = "OK";
                    break;
            }
        }

        /// <summary>
        /// Returns true when the feature will end up installed locally: either Local is requested,
        /// or the request is Unknown or Default while the feature is already Local. For example, a
        /// feature that is currently Local with RequestState Absent returns false.
        /// </summary>
        static public bool CheckFeatureInstallationState(FeatureInfo feature)
        {
            if (feature.RequestState == InstallState.Local)
            {
                return true;
            }
            else if (feature.RequestState == InstallState.Unknown)
            {
                if (feature.CurrentState == InstallState.Local)
                {
                    return true;
                }
            }
            else if (feature.RequestState == InstallState.Default)
            {
                if (feature.CurrentState == InstallState.Local)
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// called by uninstallation
        /// </summary>
        public static bool DeleteAppDataFolder(Session session)
        {
            // Decides between deleting the whole data folder and deleting only its top-level .lic
            // files.
            var deleteFolderWithoutConfirmation = false;// if the user choose to 'keep user preferences after uninstall', then we need to remove the user license files and keep the setting files after user confirm

            // D.AppDataProduct names the per-user data folder. If that folder does not exist, the
            // flag stays false and the else branch's file listing throws, so the method returns
            // false.
            var personalDataFolder = session["D.AppDataProduct"];
            if (personalDataFolder != null && Directory.Exists(personalDataFolder))
            {
                var clearAppFolderSilently = session["CLEARAPPFOLDERAFTERUNINSTALLED"];
                // CLEARAPPFOLDERAFTERUNINSTALLED=1 deletes the whole folder without showing any
                // dialog.
                if (clearAppFolderSilently != null && clearAppFolderSilently == "1")
                {
                    deleteFolderWithoutConfirmation = true;
                }
                else
                {
                    var messageBoxEx = MessageBoxExManager.CreateMessageBox(null);
                    messageBoxEx.Caption = session["P.ProductName"];
                    messageBoxEx.Icon = MessageBoxExIcon.Information;
                    //If there are some XML files in the folder, we show a different prompt.
                    string[] individualUserSettingFiles = Directory.GetFiles(personalDataFolder, "*.xml", SearchOption.TopDirectoryOnly);
                    // With .xml settings present the user is asked Yes/No: Yes keeps the folder
                    // and its settings files but removes the license files, No deletes the whole
                    // folder. Without them an OK notice is shown and the folder is deleted.
                    if (individualUserSettingFiles.Length > 0)
                    {
                        messageBoxEx.Text = session["LangUninstConfirmFinal1"];
                        messageBoxEx.AddButtons(MessageBoxButtons.YesNo);
                    }
                    else
                    {
                        messageBoxEx.Text = session["LangUninstConfirmFinal2"];
                        messageBoxEx.AddButtons(MessageBoxButtons.OK);
                        deleteFolderWithoutConfirmation = true;
                    }
                    // Only Yes and No change the decision. The OK of the plain notice leaves the
                    // delete flag that was set above.
                    switch (messageBoxEx.Show())
                    {
                        case "Yes":
                            session["MessageBoxResult"] = "Yes";
                            deleteFolderWithoutConfirmation = false;
                            break;
                        case "No":
                            session["MessageBoxResult"] = "No";
                            deleteFolderWithoutConfirmation = true;
                            break;
                    }
                }
            }

            if (deleteFolderWithoutConfirmation)
            {
                try
                {
                    // A folder that no longer exists at this point falls through to the final
                    // return true.
                    if (Directory.Exists(personalDataFolder))
                    {
                        Directory.Delete(personalDataFolder, true);
                        return true;
                    }

                }
                catch (Exception)
                {
                    return false;
                }

            }
            else
            {
                try
                {
                    // Only top-level .lic files are removed here; settings files, other files
                    // and subfolders stay.
                    var di = new DirectoryInfo(personalDataFolder);
                    if (di != null)
                    {
                        // A failed delete stops the loop, leaves the remaining files in place and
                        // returns false.
                        var licFiles = di.GetFiles("*.lic");
                        foreach (var item in licFiles)
                        {
                            item.Delete();
                        }
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Recursive copy; a target file of the same name is overwritten.
        /// </summary>
        private static void Copy(string sourceDir, string targetDir)
        {
            if (!Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }
            string[] files = Directory.GetFiles(sourceDir);
            foreach (string file in files)
            {
                File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
            }
            string[] subDirs = Directory.GetDirectories(sourceDir);
            foreach (string subDir in subDirs)
            {
                // Path.GetFileName on a directory path returns its last segment, so each subfolder
                // is recreated under the same name in the target.
                Copy(subDir, Path.Combine(targetDir, Path.GetFileName(subDir)));
            }
        }

        /// <summary>
        /// Copies the previous version's data folder into the current one, overwriting same-named
        /// files with the older copies. It runs only when both folders exist and the previous
        /// folder has no migrated.flag. It always returns true; an exception from Copy reaches the
        /// caller and leaves no flag, so the next run tries the copy again.
        /// </summary>
        public static bool MigrateDataFromPreviousVersion(Session session)
        {
            var personalDataFolder = session["D.AppDataProduct"];
            var personalDataFolderOfPreviousVersion = session["D.AppDataProductOfPreviousVersion"];
            if (Directory.Exists(personalDataFolder) 
                && Directory.Exists(personalDataFolderOfPreviousVersion) 
                && !File.Exists(personalDataFolderOfPreviousVersion + "\\migrated.flag"))
            {
                Copy(personalDataFolderOfPreviousVersion, personalDataFolder);
                // The flag is written only after Copy returns, so the copy runs once.
                File.Create(personalDataFolderOfPreviousVersion + "\\migrated.flag").Dispose();
            }
            return true;
        }
    }
}
