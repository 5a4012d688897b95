using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;
using Actions = InstallerSupport.InstallerSupport;

namespace Tests
{
    public class CustomActionTests : IDisposable
    {
        /// <summary>
        /// The CLSID that the registered Illustrator ProgID points to.
        /// </summary>
        const string AICC2025Guid = "{A1A1A1A1-0000-4000-8000-000000002025}";
        const string AICCPrereleaseGuid = "{729DE082-BBF9-4726-A81C-F9924C001085}";
        /// <summary>
        /// This Uninstall subkey path is only written under SOFTWARE\WOW6432Node in the GeoExpress
        /// test.
        /// </summary>
        const string Uninstall = @"Microsoft\Windows\CurrentVersion\Uninstall\{1AD56031-76AB-40DF-A4A7-677AA6729596}";

        readonly TestMachine machine = new TestMachine();

        public void Dispose()
        {
            machine.Dispose();
        }

        static Session NewSession(params string[] properties)
        {
            return NewSession(new Dictionary<string, FeatureInfo>(), properties);
        }

        static Session NewSession(Dictionary<string, FeatureInfo> features, params string[] properties)
        {
            // Each string splits at its first '=', so "D.X=a=b" gives key D.X and value a=b. A
            // string with no '=' becomes both key and value, because IndexOf returns -1 and
            // Substring(0) is the whole string. Duplicate names make ToDictionary throw.
            return new Session(properties.ToDictionary(p => p.Split('=')[0], p => p.Substring(p.IndexOf('=') + 1)), features);
        }

        static void AssertSuccess(ActionResult result)
        {
            Assert.Equal(ActionResult.Success, result);
        }

        /// <summary>
        /// An Illustrator as the code finds it: ProgID, LocalServer32 with /Automation, the
        /// executable three folders down and 3D.aip in a folder under Plug-ins.
        /// </summary>
        string RegisterIllustrator(string fileVersion, bool x64)
        {
            string root = machine.Folder("Illustrator");
            machine.Folder("Illustrator", "Plug-ins", "Extensions");
            File.WriteAllText(Path.Combine(root, "Plug-ins", "Extensions", "3D.aip"), "");
            string executable = machine.BuildExecutable(Path.Combine(root, "Support Files", "Contents", "Windows", "Illustrator.exe"), fileVersion, "", x64);
            // The ProgID's default value (null name) names the CLSID, and that CLSID's
            // LocalServer32 holds the executable path followed by /automation.
            machine.SetValue(RegistryHive.ClassesRoot, @"Illustrator.Application.29\CLSID", null, AICC2025Guid);
            machine.SetValue(RegistryHive.ClassesRoot, @"CLSID\" + AICC2025Guid + @"\LocalServer32", null, executable + " /automation");
            return root;
        }

        /// <summary>
        /// A copy of a stand-in in this test's folder, so that the state it keeps is the test's own.
        /// </summary>
        string StandIn(string name)
        {
            string copy = Path.Combine(machine.Folder("stand-ins"), name + ".exe");
            File.Copy(Path.Combine(TestMachine.StandIns, name + ".exe"), copy);
            return copy;
        }

        [Fact]
        public void DetectFmeFlagsEachFoundVersion()
        {
            // The trailing backslash lets the build numbers below be appended as subkey names.
            string key = @"SOFTWARE\Safe Software Inc.\Feature Manipulation Engine\BUILD\";
            machine.BuildExecutable(Path.Combine(machine.Folder("fme2021"), "fme.exe"), "2021.2.0.0", "FME(R) 2021.2.0.0");
            machine.BuildExecutable(Path.Combine(machine.Folder("fme2023"), "fme.exe"), "2023.1.0.0", "FME(R) 2023.1.0.0");
            machine.SetValue(RegistryHive.LocalMachine, key + "21000", "FME_HOME", Path.Combine(machine.Root, "fme2021"));
            machine.SetValue(RegistryHive.LocalMachine, key + "23000", "FME_HOME", Path.Combine(machine.Root, "fme2023"));
            // The 24000 entry points at a folder that is never created, so the action logs it as
            // not found.
            machine.SetValue(RegistryHive.LocalMachine, key + "24000", "FME_HOME", Path.Combine(machine.Root, "removed"));
            var session = NewSession();

            AssertSuccess(Actions.DetectFme(session));

            Assert.Equal("1", session["P.Fme2021Found"]);
            Assert.Equal("1", session["P.Fme2023Found"]);
            Assert.Equal("1", session["P.FmeDetected"]);
            // StartsWith accepts either found FME folder as D.FmePath.
            Assert.StartsWith(Path.Combine(machine.Root, "fme20"), session["D.FmePath"]);
            Assert.Contains(session.LogLines, line => line.Contains("removed") && line.EndsWith("' was not found!"));
        }

        [Fact]
        public void EnableAnalyticsWritesTheOptInAndRemovesItOnOptOut()
        {
            string productKey = @"Software\Evviza\Analytics Test";
            machine.SetValue(RegistryHive.CurrentUser, productKey, "Version", "1");

            // With the exit dialog's checkbox set, the action writes analytics_enabled as "true"
            // under the product's key.
            AssertSuccess(Actions.EnableAnalytics(NewSession("P.ProductName=Analytics Test", "WIXUI_EXITDIALOGOPTIONALCHECKBOX=1")));
            Assert.Equal("true", Registry.CurrentUser.OpenSubKey(productKey).GetValue("analytics_enabled"));

            // A run with UILevel 2 (no UI), P.EnableAnalytics=1 and no checkbox removes the value
            // again.
            AssertSuccess(Actions.EnableAnalytics(NewSession("P.ProductName=Analytics Test", "UILevel=2", "P.EnableAnalytics=1")));
            Assert.Null(Registry.CurrentUser.OpenSubKey(productKey).GetValue("analytics_enabled"));
        }

        [Fact]
        public void FindInstalledIllustratorVersionsTakesOnlyA64BitHostOfTheSupportedVersion()
        {
            string root = RegisterIllustrator("29.3.1.0", true);
            var session = NewSession();

            AssertSuccess(Actions.FindInstalledIllustratorVersions(session));

            Assert.Equal("1", session["AI_AICC2025_INSTALLED"]);
            Assert.Equal(Path.Combine(root, "Plug-ins"), session["D.AICC2025_Plugin"]);
            Assert.Equal("3", session["D.AICC2025_Installed_Minor_Version"]);
            Assert.Equal("", session["P.NoHostsFound"]);

            // Re-registering the same paths with a 32-bit build leaves no Illustrator the action
            // accepts, so NoHostsFound is raised.
            RegisterIllustrator("29.3.1.0", false);
            session = NewSession();
            AssertSuccess(Actions.FindInstalledIllustratorVersions(session));
            Assert.Equal("", session["AI_AICC2025_INSTALLED"]);
            Assert.Equal("1", session["P.NoHostsFound"]);
        }

        [Fact]
        public void NoHostFoundIsRaisedAndAMaintenanceRunGetsRepairAndModifyBack()
        {
            var install = NewSession();
            // A set Installed property marks a maintenance run; adding a REMOVE list makes the
            // third session a removal.
            var maintenance = NewSession("Installed=00:00:00");
            var removal = NewSession("Installed=00:00:00", "REMOVE=F.AICC2025,F.General");

            AssertSuccess(Actions.FindInstalledPhotoshopVersions(install));
            AssertSuccess(Actions.FindInstalledPhotoshopVersions(maintenance));
            AssertSuccess(Actions.FindInstalledPhotoshopVersions(removal));

            // A first install leaves ARPNOREPAIR and ARPNOMODIFY unset. A maintenance run sets
            // both to "0". A removal raises no NoHostsFound.
            Assert.Equal(new[] { "1", "", "" }, new[] { install["P.NoHostsFound"], install["ARPNOREPAIR"], install["ARPNOMODIFY"] });
            Assert.Equal(new[] { "1", "0", "0" }, new[] { maintenance["P.NoHostsFound"], maintenance["ARPNOREPAIR"], maintenance["ARPNOMODIFY"] });
            Assert.Equal(new[] { "", "" }, new[] { removal["P.NoHostsFound"], removal["ARPNOREPAIR"] });
        }

        [Fact]
        public void FindInstalledPhotoshopVersionsTakesAHostInTheInstallersLanguage()
        {
            // The host is registered as en_US. An en_CA installer still takes it, while a zh_CN
            // one does not.
            string executable = machine.RegisterPhotoshop(AICCPrereleaseGuid, "27.1.0.0", "en_US");
            var english = NewSession("P.LanguageCode=en_CA");
            var chinese = NewSession("P.LanguageCode=zh_CN");
            // While uninstalling, the zh_CN session still takes the en_US host.
            var uninstalling = NewSession("P.LanguageCode=zh_CN", "IsUninstalling=1");

            AssertSuccess(Actions.FindInstalledPhotoshopVersions(english));
            AssertSuccess(Actions.FindInstalledPhotoshopVersions(chinese));
            AssertSuccess(Actions.FindInstalledPhotoshopVersions(uninstalling));

            Assert.Equal("1", english["PS_AICCPrerelease_INSTALLED"]);
            Assert.Equal(executable, english["D.AICCPrerelease_Executable_Path"]);
            Assert.Equal("1", english["P.AICCPrerelease_en_CA_Exists"]);
            Assert.Equal("en_CA", english["BINARY_LANGUAGE"]);
            Assert.Equal("", chinese["PS_AICCPrerelease_INSTALLED"]);
            Assert.Equal("1", chinese["P.NoHostsFound"]);
            Assert.Equal("1", uninstalling["PS_AICCPrerelease_INSTALLED"]);
        }

        [Fact]
        public void FindInstalledMPVersionsFlagsHostsInstalledByWix()
        {
            // Only this subkey has Installer "WIX". The 10.0 subkey has none, so CheckIfInstalled
            // skips it.
            machine.SetValue(RegistryHive.LocalMachine, @"SOFTWARE\Evviza\MAPublisher\AICC2025", "Installer", "WIX");
            machine.SetValue(RegistryHive.LocalMachine, @"SOFTWARE\Evviza\MAPublisher\10.0", "InstallPath", machine.Root);
            var session = NewSession();

            AssertSuccess(Actions.FindInstalledMPVersions(session));

            Assert.Equal("1", session["MP_INSTALLED"]);
            // HostProperties upper-cases the names, because Mono returns subkey names in lower
            // case.
            Assert.Equal(new[] { "P.Installed_MP_AICC2025" }, HostProperties(session, "P.Installed_MP_"));
        }

        [Fact]
        public void FindInstalledGIVersionsFlagsHostsInstalledByWix()
        {
            // Reads the private kGIKeyPath constant by reflection so that the test writes to the
            // same key the action reads.
            string productKey = (string)typeof(Actions).Assembly.GetType("InstallerSupport.GeographicImagerInstallationInfo")
                .GetField("kGIKeyPath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            machine.SetValue(RegistryHive.LocalMachine, productKey + @"\PSCC2025", "Installer", "WIX");
            // An Installer value other than "WIX" must not be flagged.
            machine.SetValue(RegistryHive.LocalMachine, productKey + @"\PSCC2024", "Installer", "NSIS");
            var session = NewSession();

            AssertSuccess(Actions.FindInstalledGIVersions(session));

            Assert.Equal("1", session["GI_INSTALLED"]);
            Assert.Equal(new[] { "P.Installed_GI_PSCC2025" }, HostProperties(session, "P.Installed_GI_"));
        }

        [Fact]
        public void UninstallNsisRunsTheEarlierVersionsUninstallerSilently()
        {
            string earlier = machine.Folder("earlier");
            File.Copy(Path.Combine(TestMachine.StandIns, "uninstallMP.exe"), Path.Combine(earlier, "uninstallMP.exe"));
            // The WIX subkey has an Installer value, so UninstallNsis skips it. 10.0 has an
            // InstallPath and no Installer value, so it is the installation that gets uninstalled.
            machine.SetValue(RegistryHive.LocalMachine, @"SOFTWARE\Evviza\MAPublisher\AICC2025", "Installer", "WIX");
            machine.SetValue(RegistryHive.LocalMachine, @"SOFTWARE\Evviza\MAPublisher\10.0", "InstallPath", earlier);
            var session = NewSession();

            AssertSuccess(Actions.UninstallNsis(session));

            Assert.False(Directory.Exists(earlier));
            Assert.Null(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Evviza\MAPublisher\10.0"));
            Assert.Contains("Info: NSIS installation '10.0' was uninstalled.", session.LogLines);
        }

        [Fact]
        public void CheckSelectedFeaturesRunsInTheHostAndNeedsAHostFeatureThatEndsLocal()
        {
            // The action runs inside the MsiHost process, which prints each property as two spaces
            // and NAME=VALUE. A host feature with request Unknown and current Local counts, and so
            // does one requested Local. One requested Default with current Unknown does not.
            Assert.Contains("  ComponentValid=1", RunHost("CheckSelectedFeatures -f F.AICC2024=Unknown/Local -f F.General=Local"));
            Assert.Contains("  ComponentValid=1", RunHost("CheckSelectedFeatures -f F.AICC2025=Local"));
            Assert.Contains("  ComponentValid=0", RunHost("CheckSelectedFeatures -f F.AICC2025=Default/Unknown -f F.General=Local"));
        }

        [Fact]
        public void FindInstalledGeoExpressLooksInThe32BitEntriesToo()
        {
            // The same session is reused, so the second call starts from the first call's
            // properties.
            var session = NewSession();
            AssertSuccess(Actions.FindInstalledGeoExpress(session));
            Assert.Equal("", session["GE_INSTALLED"]);

            // Only the WOW6432Node copy of the Uninstall entry is written, so a hit proves the
            // 32-bit entries are searched.
            machine.SetValue(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\" + Uninstall, "DisplayVersion", "10.0.0");
            AssertSuccess(Actions.FindInstalledGeoExpress(session));
            Assert.Equal("1", session["GE_INSTALLED"]);
        }

        [Fact]
        public void ShowMessageBoxStoresTheAnswer()
        {
            var session = NewSession("P.ProductName=Message Test", "MessageBoxContent=Keep the settings?", "MessageBoxButtons=YesNo", "MessageBoxType=Warning");
            // The action blocks on a modal box, so it runs on its own thread while the test finds
            // the window by its caption, which is the product name, and clicks No.
            var shown = new Thread(() => Actions.ShowMessageBox(session));
            shown.Start();

            Screen.WaitForWindow("^Message Test$");
            Screen.Click("No");

            // Join waits at most 10 seconds, so a box left open fails the test instead of hanging
            // it.
            Assert.True(shown.Join(10000));
            Assert.Equal("No", session["MessageBoxResult"]);
        }

        [Fact]
        public void AddPanelInstallsThePanelWithTheAgent()
        {
            string agent = StandIn("UnifiedPluginInstallerAgent");
            string package = Path.Combine(machine.Root, "panel.ccx");
            File.WriteAllText(package, "");
            var session = NewSession("D.UxpAgentPath=" + agent, "D.UxpPanelPackage=" + package);

            AssertSuccess(Actions.AddPanel(session));
            AssertSuccess(Actions.AddPanel(session));

            Assert.Equal(new[] { "panel" }, File.ReadAllLines(Path.Combine(Path.GetDirectoryName(agent), "panels.txt")));
            Assert.Contains("Info: UXP panel '" + package + "': /install succeeded.", session.LogLines);
        }

        [Fact]
        public void DeletePanelRemovesAnInstalledPanelOnly()
        {
            string agent = StandIn("UnifiedPluginInstallerAgent");
            File.WriteAllLines(Path.Combine(Path.GetDirectoryName(agent), "panels.txt"), new[] { "panel" });
            var session = NewSession("D.UxpAgentPath=" + agent, "P.UxpPanelId=panel");

            AssertSuccess(Actions.DeletePanel(session));
            AssertSuccess(Actions.DeletePanel(session));

            Assert.Empty(File.ReadAllLines(Path.Combine(Path.GetDirectoryName(agent), "panels.txt")));
            Assert.Equal(new[] { "Info: UXP panel 'panel': /remove succeeded.", "Info: UXP panel 'panel': /remove failed with exit code 1." },
                session.LogLines.Where(line => line.StartsWith("Info: UXP")));
        }

        [Fact]
        public void DetectMinorVersionComparesEachDetectedPhotoshop()
        {
            // AICC2025 at minor 2 falls below its supported minor version, while AICC2024 at 7 and
            // AICCBeta at 1 pass. AICCPrerelease has no PS_..._INSTALLED property, so
            // RecordMinorVersionSupport returns early and leaves its result unset.
            var session = NewSession(
                "PS_AICC2025_INSTALLED=1", "D.AICC2025_Installed_Minor_Version=2",
                "PS_AICC2024_INSTALLED=1", "D.AICC2024_Installed_Minor_Version=7",
                "PS_AICCBeta_INSTALLED=1", "D.AICCBeta_Installed_Minor_Version=1",
                "D.AICCPrerelease_Installed_Minor_Version=0");

            AssertSuccess(Actions.DetectMinorVersion(session));

            Assert.Equal("0", session["P.AICC2025_Minor_Version_Supported"]);
            Assert.Equal("1", session["P.AICC2024_Minor_Version_Supported"]);
            Assert.Equal("1", session["P.AICCBeta_Minor_Version_Supported"]);
            Assert.Equal("", session["P.AICCPrerelease_Minor_Version_Supported"]);
        }

        [Fact]
        public void DetectAIMinorVersionComparesEachDetectedIllustrator()
        {
            // AICC2024 is marked only as a Photoshop here and gets no Illustrator result. AICC2025
            // at minor 4 passes.
            var session = NewSession("AI_AICC2025_INSTALLED=1", "D.AICC2025_Installed_Minor_Version=4", "PS_AICC2024_INSTALLED=1", "D.AICC2024_Installed_Minor_Version=1");

            AssertSuccess(Actions.DetectAIMinorVersion(session));

            Assert.Equal("1", session["P.AICC2025_Minor_Version_Supported"]);
            Assert.Equal("", session["P.AICC2024_Minor_Version_Supported"]);
        }

        string DataFolder()
        {
            string data = machine.Folder("data", "sub");
            File.WriteAllText(Path.Combine(data, "x.txt"), "");
            // Stepping back from data\sub to data puts user.lic and settings.xml at the top level,
            // beside the sub folder.
            data = Path.GetDirectoryName(data);
            File.WriteAllText(Path.Combine(data, "user.lic"), "");
            File.WriteAllText(Path.Combine(data, "settings.xml"), "");
            return data;
        }

        [Fact]
        public void DeleteAddDataFolderDeletesTheDataFolderWhenToldToClear()
        {
            string data = DataFolder();

            // This runs on the test thread with no Screen handling, so with the clear flag set the
            // folder must go, subfolders included, without any box.
            AssertSuccess(Actions.DeleteAddDataFolder(NewSession("D.AppDataProduct=" + data, "CLEARAPPFOLDERAFTERUNINSTALLED=1")));

            Assert.False(Directory.Exists(data));
        }

        [Fact]
        public void DeleteAddDataFolderKeepsTheSettingsWhenTheUserKeepsPreferences()
        {
            string data = DataFolder();
            // Without the clear flag, the action asks the LangUninstConfirmFinal1 question in a
            // box captioned with the product name. Answering Yes keeps preferences: user.lic is
            // deleted while settings.xml and the subfolder stay.
            var session = NewSession("D.AppDataProduct=" + data, "P.ProductName=Uninstall Test", "LangUninstConfirmFinal1=Keep your preferences?");
            var shown = new Thread(() => Actions.DeleteAddDataFolder(session));
            shown.Start();

            Screen.WaitForWindow("^Uninstall Test$");
            Screen.Click("Yes");

            Assert.True(shown.Join(10000));
            Assert.False(File.Exists(Path.Combine(data, "user.lic")));
            Assert.True(File.Exists(Path.Combine(data, "settings.xml")));
            Assert.True(File.Exists(Path.Combine(data, "sub", "x.txt")));
        }

        [Fact]
        public void MigrateDataFromPreviousVersionCopiesOnlyOnce()
        {
            // previous holds the previous\styles path, while current is the parent of
            // current\styles, which already contains an a.xml reading "new".
            string previous = machine.Folder("previous", "styles");
            File.WriteAllText(Path.Combine(previous, "a.xml"), "a");
            string current = Path.GetDirectoryName(machine.Folder("current", "styles"));
            File.WriteAllText(Path.Combine(current, "styles", "a.xml"), "new");
            // Both properties name the parent folders, so styles is a subfolder of what gets
            // copied.
            var session = NewSession("D.AppDataProduct=" + current, "D.AppDataProductOfPreviousVersion=" + Path.GetDirectoryName(previous));

            AssertSuccess(Actions.MigrateDataFromPreviousVersion(session));
            // b.xml appears only after the first migration. The second call must not copy it, and
            // migrated.flag in the previous folder marks the migration as done.
            File.WriteAllText(Path.Combine(previous, "b.xml"), "b");
            AssertSuccess(Actions.MigrateDataFromPreviousVersion(session));

            // The first run replaced the existing a.xml with the previous version's copy.
            Assert.Equal("a", File.ReadAllText(Path.Combine(current, "styles", "a.xml")));
            Assert.False(File.Exists(Path.Combine(current, "styles", "b.xml")));
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(previous), "migrated.flag")));
        }

        [Fact]
        public void EnableFirewallOnIllustratorsAddsEachRuleOnce()
        {
            // The executable path only ends up inside the netsh command; no file is created for
            // it.
            var session = NewSession("AI_AICC2025_INSTALLED=1", "D.AICC2025_Executable_Path=/hosts/Illustrator.exe");

            string rules = WithNetsh(() =>
            {
                // The second run adds nothing, leaving one inbound and one outbound rule named
                // after the host.
                AssertSuccess(Actions.EnableFirewallOnIllustrators(session));
                AssertSuccess(Actions.EnableFirewallOnIllustrators(session));
            });

            Assert.Equal(new[] { "MAPublisher of AICC2025\tin", "MAPublisher of AICC2025\tout" }, rules.Split('\n'));
        }

        [Fact]
        public void EnableFirewallOnPhotoshopAddsRulesForDetectedHosts()
        {
            var session = NewSession("PS_AICC2024_INSTALLED=1", "D.AICC2024_Executable_Path=/hosts/Photoshop.exe");

            string rules = WithNetsh(() => AssertSuccess(Actions.EnableFirewallOnPhotoshop(session)));

            // The pattern accepts any one-word name before " of AICC2024".
            Assert.Matches("^\\w+ of AICC2024\tin\n\\w+ of AICC2024\tout$", rules);
        }

        /// <summary>
        /// Runs with this test's own netsh first on PATH, and gives the rules it then holds: name
        /// and direction, a line each.
        /// </summary>
        string WithNetsh(Action action)
        {
            string netsh = StandIn("netsh");
            string path = Environment.GetEnvironmentVariable("PATH");
            // ':' is the Unix PATH separator, because these tests run under Mono, as RunHost
            // shows.
            Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(netsh) + ":" + path);
            try
            {
                action();
            }
            finally
            {
                // PATH is restored in finally even when the action throws or an assertion fails.
                Environment.SetEnvironmentVariable("PATH", path);
            }
            // Each stored line is the rule name, a tab and the full command; this keeps the name
            // and the dir= value, so "X<tab>advfirewall ... dir=in ..." gives "X<tab>in".
            // ReadAllLines throws if no rule was ever added.
            return string.Join("\n", File.ReadAllLines(Path.Combine(Path.GetDirectoryName(netsh), "firewall-rules.txt"))
                .Select(line => line.Split('\t')[0] + "\t" + System.Text.RegularExpressions.Regex.Match(line, "dir=(\\w+)").Groups[1].Value));
        }

        /// <summary>
        /// The properties set to "1" that start with the prefix, in upper case: Mono's registry
        /// gives subkey names in lower case.
        /// </summary>
        static IEnumerable<string> HostProperties(Session session, string prefix)
        {
            // Keys are matched against the prefix as given and only the tail is upper-cased.
            // Properties whose value is not "1" are dropped.
            return session.Properties.Where(p => p.Key.StartsWith(prefix) && p.Value == "1").Select(p => prefix + p.Key.Substring(prefix.Length).ToUpperInvariant());
        }

        static string RunHost(string arguments)
        {
            // Runs MsiHost.exe under mono from the test output folder and captures its standard
            // output.
            var info = new ProcessStartInfo("mono", "MsiHost.exe " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
            using (var host = Process.Start(info))
            {
                string output = host.StandardOutput.ReadToEnd();
                // Reading all output before WaitForExit keeps a full pipe from stalling the child
                // process.
                host.WaitForExit();
                Assert.Equal(0, host.ExitCode);
                // Carriage returns are removed so that line checks work with either line ending.
                return output.Replace("\r", "");
            }
        }
    }
}
