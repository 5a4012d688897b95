using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Bootstrapper;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class SetupTests : IDisposable
    {
        static readonly string ProductKey = @"SOFTWARE\Evviza\" + MSIHelper.ProductName;
        static readonly string PackagePrefix = MSIHelper.ProductName.Replace(" ", "");
        static readonly string Packages = Path.Combine(TestMachine.CommonApplicationData, "Evviza", "Installer");
        const string Photoshop2024 = "{001CC14F-CE34-48EC-8BDF-B2073FB76287}";
        const string DialogTitle = @"^Setup 7\.0\.1$";

        readonly TestMachine machine = new TestMachine();

        public SetupTests()
        {
            machine.ClaimFolder(Path.GetDirectoryName(Packages));
            // Where Setup starts msiexec under Mono, whose Environment.SystemDirectory is empty.
            machine.PlaceFile("/msiexec.exe", Path.Combine(TestMachine.StandIns, "msiexec.exe"));
        }

        public void Dispose()
        {
            machine.Dispose();
        }

        [Fact]
        public void UsageIsPrintedForHelpAndAfterEachArgumentError()
        {
            Assert.StartsWith("Usage: Setup.exe [arguments]\n\nArguments:\n\n  /silent    - Install without user interface", SetupProcess.Run("/help"));
            Assert.StartsWith("Usage: Setup.exe [arguments]", SetupProcess.Run("/?"));
            Assert.StartsWith("Argument /language only allows the following values:\n\nen_CA - English\nzh_CN - Chinese\n\nUsage: Setup.exe", SetupProcess.Run("/language fr"));
            Assert.StartsWith("Invalid argument:'/foo'.\n\nUsage: Setup.exe", SetupProcess.Run("/silent /foo"));
            Assert.StartsWith("Argument /debuglog is missing a value.\n\nUsage: Setup.exe", SetupProcess.Run("/silent /debuglog"));
            // Argument errors end Setup before the packages folder is created.
            Assert.False(Directory.Exists(Packages));
        }

        [Fact]
        public void SilentInstallRemovesTheEarlierVersionThenRunsThePatchToolAndMsiexec()
        {
            string earlier = RegisterEarlierVersion(true);
            RegisterInstalledVersion();
            Directory.CreateDirectory(Packages);
            File.WriteAllText(Path.Combine(Packages, PackagePrefix + ".6.5.0"), "not registered");
            string log = Path.Combine(machine.Root, "debug log.txt");

            string output = SetupProcess.Run("/silent /language zh_CN /analytics 1 /debuglog \"" + log + "\"");

            Assert.False(Directory.Exists(earlier));
            // The earlier version's 6.0 key is looked up in the 64-bit view and must be gone once
            // it has been removed.
            Assert.Null(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(ProductKey + @"\6.0"));
            // The output may have several lines, so only the first msiexec line is matched, and
            // the quoted log path must end that line.
            Assert.Matches(@"msiexec /i \S+" + PackagePrefix + @"\.7\.0\.1\.68 /quiet /norestart WIXUI_EXITDIALOGOPTIONALCHECKBOX=1 TRANSFORMS=:zh-CN\.mst /L\*V """ + Regex.Escape(log) + @"""$", output.Split('\n').First(line => line.StartsWith("msiexec")));
            // The log is read as UTF-16, and the patch tool's section must come after the msiexec
            // line.
            Assert.Matches(@"^msiexec /i .*\n\*+ PATCH LOG \*+\r?\nPatchInstallerTool stand-in: nothing to patch\.", File.ReadAllText(log, Encoding.Unicode));
            Assert.Equal(new[] { PackagePrefix + ".7.0.1.68" }, Directory.GetFiles(Packages).Select(Path.GetFileName));
        }

        [Fact]
        public void SilentUninstallAsksMsiexecToRemoveAndClear()
        {
            string output = SetupProcess.Run("/silent /uninstall /clear");

            Assert.Matches(@"msiexec /x \S+" + PackagePrefix + @"\.7\.0\.1\.68 /quiet /norestart CLEARAPPFOLDERAFTERUNINSTALLED=1", output);
        }

        [Fact]
        public void DialogSwitchedToChineseInstallsInChinese()
        {
            RegisterInstalledVersion();
            using (var setup = new SetupProcess(""))
            {
                setup.WaitForWindow(DialogTitle);
                setup.Click("English");
                Screen.Keys("Down");
                // Mono names X windows in mangled UTF-8, so the Chinese title is told by what it is not.
                setup.WaitForWindow(@"^[^S].* 7\.0\.1$");
                Screen.Keys("Return");

                Assert.Matches(@"msiexec /i \S+ +TRANSFORMS=:zh-CN\.mst", setup.WaitForExit());
            }
        }

        [Fact]
        public void CancelRunsNothing()
        {
            using (var setup = new SetupProcess(""))
            {
                setup.WaitForWindow(DialogTitle);
                setup.Click("Cancel");

                Assert.Equal("", setup.WaitForExit());
            }
            Assert.False(Directory.Exists(Packages));
        }

        [Fact]
        public void OkWithNoHostAndNoInstalledProductSaysPhotoshopIsMissing()
        {
            AssertOkIsRefused("^Photoshop not found$");
        }

        [Fact]
        public void OkWithPhotoshopOnlyInChineseAsksForChinese()
        {
            machine.RegisterPhotoshop(Photoshop2024, "25.12.0.0", "zh_CN");
            // Photoshop's only UI language is zh_CN, so no English Photoshop is found.
            machine.SetValue(RegistryHive.CurrentUser, @"Software\Adobe\Photoshop\180.0", "uiLanguageKey 2024", "zh_CN");

            AssertOkIsRefused("^English Photoshop not found$");
        }

        [Fact]
        public void OkWhilePhotoshopRunsAsksToCloseIt()
        {
            RegisterInstalledVersion();
            string photoshop = Path.Combine(machine.Root, "Photoshop");
            // Copying sleep under the name Photoshop gives a running process with that name, and
            // 60 seconds outlasts the dialog steps.
            File.Copy("/bin/sleep", photoshop);
            using (Process running = Process.Start(photoshop, "60"))
            {
                try
                {
                    AssertOkIsRefused("^Photoshop is running$");
                }
                finally
                {
                    // Killed in finally so the process does not outlive a failed assertion.
                    running.Kill();
                }
            }
        }

        [Fact]
        public void EarlierVersionIsRemovedWhenTheUserAgrees()
        {
            RegisterInstalledVersion();
            string earlier = RegisterEarlierVersion(true);
            using (var setup = new SetupProcess(""))
            {
                setup.Click("OK");
                setup.WaitForWindow("^Earlier version found$");
                setup.Click("Yes");

                Assert.Contains("msiexec /i", setup.WaitForExit());
            }
            Assert.False(Directory.Exists(earlier));
        }

        [Fact]
        public void FailedRemovalAsksWhetherToInstallAnyway()
        {
            RegisterInstalledVersion();
            // Without its uninstaller the earlier version cannot be removed, which leads to the
            // "Removal failed" question.
            RegisterEarlierVersion(false);
            using (var setup = new SetupProcess(""))
            {
                setup.Click("OK");
                setup.WaitForWindow("^Earlier version found$");
                setup.Click("Yes");
                setup.WaitForWindow("^Removal failed$");
                setup.Click("Yes");

                Assert.Contains("msiexec /i", setup.WaitForExit());
            }
        }

        [Fact]
        public void CustomDataIsSavedBeforeTheRemovalAndRestoredOnce()
        {
            // The field holds a Windows path, so its backslashes are turned into '/' before it is
            // used on this file system.
            string data = (TestMachine.CommonApplicationData + typeof(NSISHelper).GetField("kGIProgramDataPath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Replace('\\', '/');
            machine.ClaimFolder(Path.GetDirectoryName(data));
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "custom.xml"), "mine");
            var helper = new NSISHelper(null);

            Assert.True(helper.DetectCustomDataFiles());
            Assert.True(helper.SaveCustomDataFiles());
            // Deleting the data folder between save and restore proves the restore writes from the
            // saved copy rather than from the original files.
            Directory.Delete(data, true);
            Assert.True(helper.RestoreCustomDataFiles());
            Assert.Equal("mine", File.ReadAllText(Path.Combine(data, "custom.xml")));
            // A second restore returns false, so the saved data is restored only once.
            Assert.False(helper.RestoreCustomDataFiles());

            File.Delete(helper.NsisSavedFilesPath);
            // Removes the saved file at the same path without its ".zip" ending, so both files are
            // gone after the test.
            File.Delete(helper.NsisSavedFilesPath.Substring(0, helper.NsisSavedFilesPath.Length - ".zip".Length));
        }

        [Fact]
        public void WindowsBelow10ShowsTheWarningAndStops()
        {
            // Version 6.1 is below 10, so even a silent run stops at the warning.
            using (var setup = new SetupProcess("/silent", "WINDOWS_VERSION=6.1"))
            {
                setup.PressEnter(@" 7\.0\.1 Setup$");

                Assert.Equal("", setup.WaitForExit());
            }
            Assert.False(Directory.Exists(Packages));
        }

        [Fact]
        public void SecondSetupWhileOneRunsSaysItIsAlreadyRunning()
        {
            // Mono's named mutex does not span processes, so the running Setup is this process:
            // reading Program's mutex makes this thread its owner.
            Type program = typeof(MSIHelper).Assembly.GetType("Bootstrapper.Program");
            var mutex = (Mutex)program.GetField("mutex", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var second = new Thread(() => program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
            second.Start();

            Screen.PressEnter(@" 7\.0\.1 Setup$");

            // Join returns false if Main is still running after 10 seconds, which means the second
            // Setup did not stop after its message was dismissed.
            Assert.True(second.Join(10000));
            // ReleaseMutex only succeeds on the owning thread, so it has to run here on the test
            // thread and not inside the second thread.
            mutex.ReleaseMutex();
        }

        void AssertOkIsRefused(string messageTitle)
        {
            using (var setup = new SetupProcess(""))
            {
                setup.Click("OK");
                setup.PressEnter(messageTitle);
                setup.WaitForWindow(DialogTitle);
                setup.Click("Cancel");

                // Cancelling after the refusal must leave msiexec never started.
                Assert.DoesNotContain("msiexec", setup.WaitForExit());
            }
        }

        /// <summary>
        /// A version of the product installed by its Windows Installer package: GI_INSTALLED.
        /// </summary>
        void RegisterInstalledVersion()
        {
            // Registers version 7.0.1 as installed by WIX under the PSCC2025 key.
            machine.SetValue(RegistryHive.LocalMachine, ProductKey + @"\PSCC2025", "Installer", "WIX");
            machine.SetValue(RegistryHive.LocalMachine, ProductKey + @"\PSCC2025", "Version", "7.0.1");
        }

        /// <summary>
        /// An earlier, NSIS-installed version, with or without its uninstaller.
        /// </summary>
        string RegisterEarlierVersion(bool withUninstaller)
        {
            string earlier = machine.Folder("earlier version");
            if (withUninstaller)
            {
                File.Copy(Path.Combine(TestMachine.StandIns, "uninstallGI.exe"), Path.Combine(earlier, "uninstallGI.exe"));
            }
            machine.SetValue(RegistryHive.LocalMachine, ProductKey + @"\6.0", "InstallPath", earlier);
            return earlier;
        }
    }
}
