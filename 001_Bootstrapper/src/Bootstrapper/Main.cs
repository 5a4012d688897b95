/*
 * Runs a single-instance Windows setup: it parses command-line switches into a Settings object,
 * then either removes an earlier NSIS-based install (silent mode) or asks for a language, writes
 * an embedded install package to disk, runs an embedded patch tool and then msiexec with arguments
 * joined from the settings. NSISHelper finds the earlier install through version subkeys in the
 * local machine registry and runs its uninstaller silently; it can also zip the program data
 * folder and restore it later. MSIHelper holds a static Session that is built once, on first
 * access, by probing every supported installation. Its language and host checks read values from
 * that session by key. SetupMain's order matters: arguments are parsed before the silent check,
 * the language is settled before the package is extracted, and the patch tool runs before msiexec.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using InstallerSupport;
using System.Collections.Generic;
using Utils;
using System.IO;
using System.Threading;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.IO.Compression;
using System.Linq;

namespace Bootstrapper
{
    /// <summary>
    /// Detects and silently removes an install made with the NSIS installer system, and can carry
    /// the program data folder across the reinstall as a zip archive. State passes between calls
    /// through the properties: CheckInstalledNsis fills NsisUninstallerPath for UninstallNsis, and
    /// RestoreCustomDataFiles acts only on the paths that an earlier SaveCustomDataFiles recorded.
    /// </summary>
    public class NSISHelper
    {
        /// <summary>
        /// A null path makes CheckInstalledNsis search the registry; a non-null path skips that
        /// search and is used as the uninstaller as given.
        /// </summary>
        public NSISHelper(string nsisUninstallerPath)
        {
            NsisUninstallerPath = nsisUninstallerPath;
            Installed = false;
        }

        //scan all versions to find previous installed Geographic Imager
        public bool CheckInstalledNsis()
        {
            // Registry search: opens the local machine hive with the X64 view requested, then
            // tries each version subkey in the order GetSubKeyNames returns them. The first
            // version that CheckUninstaller accepts sets the path, marks Installed and ends the
            // loop. If no key or version is accepted, the path stays null and Installed stays
            // false.
            if (NsisUninstallerPath == null)
            {
                Installed = false;
                using (RegistryKey localMachine = RegistryExtensions.OpenBaseKey(RegistryHive.LocalMachine, RegistryExtensions.RegistryHiveType.X64, false))
                {
                    if (localMachine != null)
                    {
                        using (RegistryKey giKey = localMachine.OpenSubKey(kGIKeyPath))
                        {
                            if (giKey != null)
                            {
                                string[] allSupportedVersions = giKey.GetSubKeyNames();
                                if (allSupportedVersions != null && allSupportedVersions.Length > 0)
                                {
                                    foreach (string version in allSupportedVersions)
                                    {
                                        using (RegistryKey installedGIKey = giKey.OpenSubKey(version))
                                        {
                                            if (installedGIKey != null)
                                            {
                                                // Cleared before each check, so after the loop the
                                                // path can only come from the version that was
                                                // accepted.
                                                NsisUninstallerPath = null;
                                                if (CheckUninstaller(installedGIKey, version))
                                                {
                                                    Installed = true;
                                                    break;
                                                }
                                            }
                                        }

                                    }
                                }
                            }
                        }
                    }
                }

            }
            else
            {
                Installed = CheckUninstallResult();
            }
            return Installed;
        }

        /// <summary>
        /// Returns true only when the data folder exists and holds at least one file directly
        /// inside it. Files that exist only in subfolders don't count, because GetFiles is not
        /// recursive here. The path is joined by plain concatenation, which is why
        /// kGIProgramDataPath starts with a backslash.
        /// </summary>
        public bool DetectCustomDataFiles()
        {
            var programData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            var installedGIDataPath = programData + kGIProgramDataPath;
            if (installedGIDataPath != null && Directory.Exists(installedGIDataPath))
            {
                var files = Directory.GetFiles(installedGIDataPath);
                if (files != null && files.Length > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Collects the host install folders that the shared session recorded under one key per
        /// entry of allPS, skipping null or empty values. It passes them to GeneralSupport for
        /// removal of leftover files. Reading MSIHelper.session builds the session on first use,
        /// which probes every supported installation. When no folder is found, nothing is called.
        /// </summary>
        private void CheckAndDeleteNSISFilesManually()
        {
            List<string> folderPath = new List<string>();
            Session session = MSIHelper.session;

            foreach (string ps in allPS)
            {
                string psDir = session["D.PS" + ps + "_Photoshop"];
                if (!string.IsNullOrEmpty(psDir))
                {
                    folderPath.Add(psDir);
                }
            }

            if (folderPath.Count > 0)
            {
                GeneralSupport.CheckAndDeleteNSISFilesManually(folderPath);
            }

        }
        //call nsis uninstaller
        public bool UninstallNsis()
        {
            // With no uninstaller path there is nothing to remove, and the result is true.
            // Otherwise the uninstaller runs with /S, the NSIS silent switch, and the result is
            // false if starting or waiting throws. After a normal run, leftover files are cleared,
            // and success means the uninstaller file no longer exists.
            if (NsisUninstallerPath != null)
            {
                ProcessStartInfo uninstallerPI = new ProcessStartInfo();
                uninstallerPI.CreateNoWindow = false;
                uninstallerPI.UseShellExecute = false;
                uninstallerPI.FileName = NsisUninstallerPath;
                uninstallerPI.WindowStyle = ProcessWindowStyle.Hidden;
                uninstallerPI.Arguments = "/S";
                try
                {
                    using (Process uninstallerProcess = Process.Start(uninstallerPI))
                    {
                        uninstallerProcess.WaitForExit();
                        // The launched process ending is not taken as the end of removal. After a
                        // 3-second pause, the loop waits on processes named Un_A one at a time
                        // until a lookup finds none, so the checks below run after that work ends.
                        Thread.Sleep(3000);

                        while (true)
                        {
                            Process[] proc = Process.GetProcessesByName("Un_A");
                            if (proc.Length == 0)
                                break;
                            proc[0].WaitForExit();
                        }
                    }
                }
                catch (Exception)
                {
                    return false;
                }
                CheckAndDeleteNSISFilesManually();
                return CheckUninstallResult();
            }
            return true;
        }

        /// <summary>
        /// Archives the program data folder only once: after NsisSavedFilesPath is set, later calls
        /// return true and do nothing. When the folder doesn't exist, nothing is saved and the
        /// result is still true, so true means "no error", not "saved". Any exception, for example
        /// while zipping, returns false.
        /// </summary>
        public bool SaveCustomDataFiles()
        {
            try
            {
                if (NsisSavedFilesPath == null)
                {
                    if (NsisProgramDataPath == null)
                    {
                        var programData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                        var installedGIDataPath = programData + kGIProgramDataPath;
                        if (Directory.Exists(installedGIDataPath))
                        {
                            NsisProgramDataPath = installedGIDataPath;
                        }
                    }
                    if (NsisProgramDataPath != null)
                    {
                        // GetTempFileName creates an empty file and returns its name, and the
                        // archive takes that name plus .zip, so the two files don't clash.
                        NsisSavedFilesPath = System.IO.Path.GetTempFileName() + kDataFileExtension;
                        ZipFile.CreateFromDirectory(NsisProgramDataPath, NsisSavedFilesPath);
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public bool RestoreCustomDataFiles()
        {
            try
            {
                // Restores only after a successful save. ExtractToDirectory does not overwrite: a
                // file that already exists makes it throw, which returns false and leaves earlier
                // entries extracted and the archive in place. Once restored, the archive and the
                // empty temp file beside it are deleted.
                if (NsisSavedFilesPath != null && NsisProgramDataPath != null)
                {
                    //keep the folder,ignore if it exists
                    ZipFile.ExtractToDirectory(NsisSavedFilesPath, NsisProgramDataPath);
                    File.Delete(NsisSavedFilesPath);
                    // Strips the .zip suffix to get back the name GetTempFileName returned; for
                    // example tmp1A2B.tmp.zip gives tmp1A2B.tmp.
                    File.Delete(NsisSavedFilesPath.Substring(0, NsisSavedFilesPath.Length - kDataFileExtension.Length));
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Rejects a version whose key holds a string value named Installer, and leaves the path
        /// untouched, so only keys without that marker count as NSIS installs. Otherwise a string
        /// InstallPath is accepted and the uninstaller file name is appended; whether that file
        /// exists is not checked here. A missing or non-string InstallPath returns false.
        /// </summary>
        bool CheckUninstaller(RegistryKey installedGIKey, string version)
        {
            if (installedGIKey.GetValue(kGIKeyInstaller) is string)
            {
                return false;
            }

            string uninstallPath = installedGIKey.GetValue(kGIKeyInstallPath) as string;

            if (uninstallPath != null)
            {
                NsisUninstallerPath = uninstallPath + "\\uninstallGI.exe";
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// True means no uninstaller remains to run: either no path was ever set or the file at
        /// that path is gone. UninstallNsis relies on this after the uninstaller runs to judge
        /// success.
        /// </summary>
        bool CheckUninstallResult()
        {
            if (NsisUninstallerPath == null)
            {
                return true;
            }
            if (File.Exists(NsisUninstallerPath))
            {
                return false;
            }

            return true;
        }
        
        public string NsisUninstallerPath { get; private set; }
        public bool Installed { get; private set; }
        /// <summary>
        /// Set only by a SaveCustomDataFiles call that created an archive. RestoreCustomDataFiles
        /// needs both this and NsisProgramDataPath to be non-null.
        /// </summary>
        public string NsisSavedFilesPath { get; private set; }
        public string NsisProgramDataPath { get; private set; }
        private const string kGIKeyPath = @"SOFTWARE\Evviza\Geographic Imager";
        private const string kGIKeyInstallPath = "InstallPath";
        private const string kGIKeyInstaller = "Installer";
        private const string kGIProgramDataPath = @"\Avenza\Geographic Imager 6";
        private const string kDataFileExtension = ".zip";

        /// <summary>
        /// Host version codes used to build the per-version directory keys read in
        /// CheckAndDeleteNSISFilesManually.
        /// </summary>
        static string[] allPS = new string[] { "CC2020", "CC2019", "CS6" };
    }
    /// <summary>
    /// Writes the embedded install package to disk and cleans up afterwards. It also answers
    /// environment questions, such as the language and whether certain applications are running,
    /// from a static Session shared by every caller.
    /// </summary>
    public class MSIHelper
    {
        public const string ProductName = "Geographic Imager";
        public MSIHelper()
        {
            NewMSITempFile = null;
        }

        /// <summary>
        /// CreateDirectory does nothing if the folder already exists, and WriteAllBytes replaces
        /// any earlier file of the same name. NewMSITempFile stays null until this runs, and
        /// SetupMain passes it to msiexec, so this call must come first.
        /// </summary>
        public void ExtractMSI()
        {
            string msiPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\Evviza\\Installer";
            string msiFile = "GeographicImager.7.0.1.68";
            System.IO.Directory.CreateDirectory(msiPath);
            NewMSITempFile = System.IO.Path.Combine(msiPath, msiFile);
            File.WriteAllBytes(NewMSITempFile, Resources.EvvizaMsi);
        }

        public void RemoveNonusefulMSIFiles()
        {
            GeneralSupport.RemoveNonusefulMSIFiles(ProductName, "GeographicImager");
        }
        public static bool DetectPhotoshopRunning()
        {
            return Common.DetectRunningExecutable("Photoshop");
        }

        /// <summary>
        /// The second executable name is checked only when the first is not found; either one
        /// running gives true.
        /// </summary>
        public static bool DetectAdobeExtensionRunning()
        {
            bool isRunning = Common.DetectRunningExecutable("Adobe Extension Manager CC");
            if (!isRunning)
            {
                isRunning = Common.DetectRunningExecutable("Adobe Extension Manager CS6");
            }
            return isRunning;
        }

        /// <summary>
        /// Both flags are ORed over every supported host version. hasNonChinese is true when any
        /// host's Prefer language value is exactly en_CA, and hasChinese when any Current language
        /// value is exactly zh_CN. Both set gives the OS language, only Chinese gives Chinese, and
        /// no Chinese gives English. For example, Prefer en_CA and Current zh_CN picks the OS
        /// language.
        /// </summary>
        public static bool GetLanguage(out bool hasNonChinese, out bool hasChinese, out LanguageItem.ELanguage preferLanguage)
        {
            LanguageItem.ELanguage osLanguage = LangHelper.GetOSLanguage();
            hasNonChinese = CheckLanguage("en_CA", "Prefer");
            hasChinese = CheckLanguage("zh_CN", "Current");
            if (hasChinese)
            {
                if (hasNonChinese)
                {
                    preferLanguage = osLanguage;
                }
                else
                {
                    preferLanguage = LanguageItem.ELanguage.Chinese;
                }
            }
            else
            {
                preferLanguage = LanguageItem.ELanguage.English;
            }

            // The return value is about installs, not language. It is true when a supported host
            // is installed, or when none is but GI_INSTALLED is "1", and false otherwise.
            if (!CheckInstalledPhotoshop())
            {
                if (session["GI_INSTALLED"] == "1")
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return true;

        }

        public string NewMSITempFile { get; private set; }

        /// <summary>
        /// Built on first access and then reused for the life of the process, so every reader sees
        /// the same probe results. Building it runs the installation check of each supported host
        /// version and of the product itself.
        /// </summary>
        public static Session session
        {
            get
            {
                if (_session != null)
                {
                    return _session;
                }

                _session = new Session();

                List<InstallationInfo> supportedVersions = new List<InstallationInfo>();
                foreach (GuidInfo guid in GuidInfo.GetSupportedGuidInfo())
                {
                    supportedVersions.Add(new PhotoshopInstallationInfo(guid.Code, guid.HostGuid, guid.Version, guid.MinorVersion));
                }
                // Writes GI_INSTALLED, which GetLanguage reads.
                supportedVersions.Add(new GeographicImagerInstallationInfo());

                InstallationInfo.FindInstalledVersions(_session, supportedVersions);
                return _session;

            }
        }

        public static bool CheckOSVersion(int major, int minor, LanguageItem.ELanguage lang)
        {
            bool isSupportOS = true;
            //windows10 - major 10, minor 0
            if (major < 10)
            {
                string message = "";
                string title = "";

                if (lang == LanguageItem.ELanguage.English)
                {
                    title = "Geographic Imager 7.0.1 Setup";
                    message = "Geographic Imager is not officially supported on this Windows version. Please check compatibility at https://www.vendor.example/geographic-imager/compatibility/";
                }
                else
                {
                    title = "Geographic Imager 7.0.1 安装";
                    message = "Geographic Imager不支持该Windows版本。\n请前往 https://www.vendor.example/geographic-imager/compatibility/ 检查兼容性";
                }
                GeneralSupport.ShowCustomizedMessageBox(title, message, "https://www.vendor.example/geographic-imager/compatibility/", "https://www.vendor.example/geographic-imager/compatibility/", Utils.MessageBoxExLib.MessageBoxExIcon.Warning, MessageBoxButtons.OK);
                isSupportOS = false;
            }
            return isSupportOS;
        }

        private static bool CheckLanguage(string lang, string type)
        {
            bool isLangChecked = false;
            foreach (GuidInfo guid in GuidInfo.GetSupportedGuidInfo())
            {
                // The comparison is exact and case-sensitive, and the OR over all host versions
                // makes a single match enough.
                isLangChecked |= session["P." + guid.Code + "_" + type + "_Language"] == lang;
            }
            return isLangChecked;
        }

        private static bool CheckInstalledPhotoshop()
        {
            bool bInstalled = false;
            foreach (GuidInfo guid in GuidInfo.GetSupportedGuidInfo())
            {
                // A host version counts as installed only when its flag in the session is exactly
                // "1".
                bInstalled |= session["PS_" + guid.Code + "_INSTALLED"] == "1";
            }
            return bInstalled;
        }

        static Session _session = null;
    }
    static class Program
    {
        /// <summary>
        /// Created when the class loads, with initial ownership requested. Ownership is granted
        /// only to the process that creates the name, so a second instance gets a handle it doesn't
        /// own, and its zero-timeout WaitOne in Main fails.
        /// </summary>
        static Mutex mutex = new System.Threading.Mutex(true, "{C0559DDE-61D6-4C31-964D-3E62606B37DF}");
        [STAThread]
        static void Main()
        {
            // Zero timeout: the check returns at once instead of waiting for the other instance to
            // finish.
            if (mutex.WaitOne(TimeSpan.Zero, true))
            {

                try
                {
                    SetupMain();
                }
                finally
                {
                    // Released in finally, so an exception from SetupMain still gives up
                    // ownership.
                    mutex.ReleaseMutex();
                }
            }
            else
            {
                // The already-running notice follows the OS language, because no language has been
                // chosen at this point.
                if (LangHelper.GetOSLanguage() == LanguageItem.ELanguage.English)
                {
                    MessageBox.Show("The installer is already running.", "Geographic Imager 7.0.1 Setup");
                }
                else
                {
                    MessageBox.Show("安装程序已经在运行中。", "Geographic Imager 7.0.1 安装");
                }
            }
        }

        /// <summary>
        /// Runs setup in this order: OS check, argument parsing, either NSIS removal (silent) or
        /// the language dialog, package extraction, patch tool, msiexec, cleanup. A return before
        /// the install section ends setup without running msiexec. A cancelled dialog sets
        /// isFailed, which skips every later step.
        /// </summary>
        static void SetupMain()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            //check OS's version
            bool isOSValid = GeneralSupport.CheckOSIfSupported();
            if (!isOSValid)
            {
                return;
            }

            bool isFailed = false;
            Settings bootstrapperSettings = new Settings();

            //parse command line
            string[] commandLineArguments = Environment.GetCommandLineArgs();

            // Receives whatever the parser did not consume. More than one entry counts as an
            // error, and the entry at index 1 is named in the exception message, which the caller
            // of Parse shows with the usage text.
            Arguments arguments = new Arguments((Settings settings, List<string> remainingArguments) =>
            {
                if (remainingArguments.Count > 1)
                {
                    if (settings.ConsoleHelper == null)
                    { settings.ConsoleHelper = new ConsoleHelper(); }

                    throw new Exception("Invalid argument:'" + remainingArguments[1] + "'.");
                }
            });

            arguments.AddArgument("/silent", "Install without user interface",
                (Settings settings) =>
                {
                    // /quiet runs msiexec with no user interface and /norestart stops it from
                    // restarting the machine. Both are inserted verbatim into the msiexec command.
                    settings.Silent = true;
                    settings.quietArgument = "/quiet /norestart";
                    settings.ConsoleHelper = new ConsoleHelper();
                }
            );

            arguments.AddArgumentWithValue("/analytics",
                "Whether helpful information can be sent back to Evviza",
                new Dictionary<string, string>()
            {
                { "1", "Information will be sent to Evviza" },
                { "0", "Information will NOT be sent to Evviza" }
            },
                Arguments.ECaseSensitivityPolicy.CaseInsensitive,
                (Settings settings, string value) =>
            {
                // Only "1" adds the property. "0" is accepted but leaves analyticsArgument empty,
                // so the msiexec command carries nothing for it.
                if (value == "1")
                {
                    settings.analyticsArgument = "WIXUI_EXITDIALOGOPTIONALCHECKBOX=\"1\"";
                }
            });

            arguments.AddArgumentWithValue("/language",
                "Language of installer",
                new Dictionary<string, string>()
                    {
                        {"en_CA", "English"},
                        {"zh_CN", "Chinese"},
                    },
                Arguments.ECaseSensitivityPolicy.CaseInsensitive,
                (Settings settings, string value) =>
                {
                    // Writes to the captured bootstrapperSettings rather than the settings
                    // parameter; both are the same object because Parse is given
                    // bootstrapperSettings. In interactive mode, an OK from the language dialog
                    // later overrides this value.
                    bootstrapperSettings.targetLanguage = LanguageItem.Convert(value);
                });

            arguments.AddArgumentWithValue("/debuglog",
                "Path at which to write out debug log",
                Arguments.ECaseSensitivityPolicy.CaseInsensitive,
                (Settings settings, string value) =>
            {
                // logFilePath keeps the value as given, for the later StreamWriter appends, while
                // logArgument gets a quoted copy for msiexec's verbose logging switch. For
                // example, C:\logs\setup.log becomes /L*V "C:\logs\setup.log", and a value that is
                // already quoted is left as it is.
                settings.logFilePath = value;
                if (!value.StartsWith("\""))
                {
                    value = "\"" + value;
                }
                if (!value.EndsWith("\""))
                {
                    value = value + "\"";
                }
                settings.logArgument = "/L*V " + value;
            });

            arguments.AddArgument("/uninstall", "Uninstall", (Settings settings) =>
            {
                // /x tells msiexec to uninstall the package instead of installing it; the rest of
                // the command is built the same way.
                settings.installArgument = "/x";
            });

            arguments.AddArgument("/clear", "Clear Application folder after uninstalling", (Settings settings) =>
            {
                settings.clearArgument = "CLEARAPPFOLDERAFTERUNINSTALLED=\"1\"";
            });

            try
            {
                arguments.Parse(commandLineArguments, bootstrapperSettings);
            }
            catch (Exception e)
            {
                // A parse error shows the usage text with the message and ends setup before
                // anything is installed or removed.
                arguments.OutputUsage(e.Message);
                return;
            }
            if (bootstrapperSettings.ShowHelp == true)
            {
                arguments.OutputUsage();
                return;
            }

            NSISHelper nsisHelper;
            // An earlier NSIS install is removed only in silent mode. A failed removal is reported
            // on the console but doesn't stop the install.
            if (bootstrapperSettings.Silent == true)
            { 
                nsisHelper = new NSISHelper(null);
                if (nsisHelper.CheckInstalledNsis())
                {
                    if (!nsisHelper.UninstallNsis())
                    {
                        Console.WriteLine("Unable to uninstall previous version of Geographic Imager; installation will continue but running the old uninstaller may cause problems.");
                    }
                }
            }
            else
            {
                LanguageSelectionDialog dlgLanguage = new LanguageSelectionDialog();
                Application.Run(dlgLanguage);
                // Only Cancel stops setup. Any other result continues, and only OK applies the
                // chosen language.
                isFailed = (dlgLanguage.DialogResult == System.Windows.Forms.DialogResult.Cancel);
                if (dlgLanguage.DialogResult == DialogResult.OK)
                {
                    //the customer selected a language from pull-down list
                    bootstrapperSettings.targetLanguage = dlgLanguage.SelectedLanguage;
                }
            }

            MSIHelper msiHelper = new MSIHelper();
            if (!isFailed)
            {

                switch (bootstrapperSettings.targetLanguage)
                {
                    case LanguageItem.ELanguage.Chinese:
                        //append Chinese language transforms option
                        bootstrapperSettings.languageArgument = "TRANSFORMS=\":zh-CN.mst\"";
                        break;
                    default:
                        //use default language
                        bootstrapperSettings.languageArgument = string.Empty;
                        break;
                }
                msiHelper.ExtractMSI();
            }

            if (!isFailed)
            {
                //run patch tool and append logs;
                RunPatchInstallerTool(ref bootstrapperSettings);

                Process proc = new Process();
                proc.StartInfo.FileName = Environment.SystemDirectory + @"\msiexec.exe";
                // The parts are joined with single spaces even when they are empty. A default run
                // gives /i "path" followed by spaces. A silent Chinese run gives /i "path" /quiet
                // /norestart, then a doubled space, then TRANSFORMS=":zh-CN.mst".
                proc.StartInfo.Arguments = bootstrapperSettings.installArgument + " \"" + msiHelper.NewMSITempFile + "\" " +
                   bootstrapperSettings.quietArgument + " " + bootstrapperSettings.analyticsArgument + " " + bootstrapperSettings.languageArgument + " " + bootstrapperSettings.logArgument + " " + bootstrapperSettings.clearArgument;
                proc.Start();
                // Blocks until msiexec ends, so the log append below comes after the installer
                // run.
                proc.WaitForExit();


                if (!string.IsNullOrEmpty(bootstrapperSettings.logFilePath))
                {
                    try
                    {
                        using (StreamWriter w = new StreamWriter(bootstrapperSettings.logFilePath, true, Encoding.Unicode))
                        {
                            w.WriteLine("**************** PATCH LOG ****************");
                            w.WriteLine(bootstrapperSettings.patchLog);
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                    }
                }
            }

            if (!isFailed)
            {
                // Runs only when setup was not cancelled. The cleanup is keyed by the product name
                // and the package's base name.
                msiHelper.RemoveNonusefulMSIFiles();
            }
        }


        /// <summary>
        /// Writes the embedded patch tool into the temp folder and runs it hidden with its output
        /// captured. It stores that output in settings.patchLog, appends it to the debug log if a
        /// path was given, then deletes the tool. Returns true only for exit code zero; a failure
        /// to delete the tool is printed and then ignored.
        /// </summary>
        static bool RunPatchInstallerTool(ref Settings settings)
        {
            string patchToolPath = Path.Combine(Path.GetTempPath(), "PatchInstallerTool.exe");

            // WriteAllBytes replaces any file already at this path.
            File.WriteAllBytes(patchToolPath, Resources.PatchInstallerTool);

            Process procPatch = new Process();
            ProcessStartInfo procInfo = new ProcessStartInfo();
            procInfo.WindowStyle = ProcessWindowStyle.Hidden;
            procInfo.CreateNoWindow = true;
            procInfo.UseShellExecute = false;
            procInfo.RedirectStandardOutput = true;
            procInfo.RedirectStandardError = true;
            procInfo.FileName = patchToolPath;
            procPatch.StartInfo = procInfo;
            procPatch.Start();

            // Standard error is read alongside, so neither full pipe can block the tool.
            var patchErrors = procPatch.StandardError.ReadToEndAsync();
            // Standard output is read in full first and standard error is added after it, so the
            // two streams are not interleaved in the log.
            string patchLog = procPatch.StandardOutput.ReadToEnd() + patchErrors.Result;
            settings.patchLog = patchLog;
            // ReadToEnd returns once the tool closes its output; the wait then makes sure ExitCode
            // can be read below.
            procPatch.WaitForExit();


            if (!string.IsNullOrEmpty(settings.logFilePath))
            {
                try
                {
                    using (StreamWriter w = new StreamWriter(settings.logFilePath, true, Encoding.Unicode))
                    {
                        w.WriteLine("**************** PATCH LOG ****************");
                        w.WriteLine(patchLog);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }

            try
            {
                File.Delete(patchToolPath);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            return procPatch.ExitCode == 0;
        }
    }
}
