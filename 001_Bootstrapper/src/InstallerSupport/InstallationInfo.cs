/*
 * Base for per-product installation probes that record their findings in an installer Session.
 * Each subclass decides whether its product is installed, and the static helpers loop over a list
 * of such probes. FindInstalledVersions must run before AreAnyVersionsAvailable, because only a
 * subclass's CheckIfInstalled sets Installed, which stays false until then. RunCommand starts a
 * hidden process, logs its combined output to the session and returns its exit code; the firewall
 * helpers build netsh advfirewall commands on top of it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace InstallerSupport
{
    abstract partial class InstallationInfo
    {
        public InstallationInfo(string versionName)
        {
            VersionName = versionName;
        }

        /// <summary>
        /// ORs Installed over every entry without stopping early, so an empty list gives false and
        /// one installed version is enough for true.
        /// </summary>
        static public bool AreAnyVersionsAvailable(Session session, IList<InstallationInfo> supportedVersions)
        {
            bool bRet = false;
            
            GeneralSupport.Log(session, "Determining if any host versions are available...");
            foreach (var instVer in supportedVersions)
            {
                bRet |= instVer.Installed;
            }
          
            return bRet;
        }

        public bool Installed { get; protected set; }

        public static void FindInstalledVersions(Session session, IList<InstallationInfo> supportedVersions)
        {
            GeneralSupport.Log(session, "Finding installed host versions...");
            foreach (var instVer in supportedVersions)
            {
                instVer.CheckIfInstalled(session);
            }
        }

        public static void EnableFirewall(Session session, IList<InstallationInfo> supportedVersions)
        {
            GeneralSupport.Log(session, "Enable firewall on installed AI...");
            foreach (var instVer in supportedVersions)
            {
                instVer.EnableFirewallOnInstalled(session);
            }
        }

        public abstract void CheckIfInstalled(Session session);
        public abstract void EnableFirewallOnInstalled(Session session);

        /// <summary>
        /// Returns the process exit code, or -1 when starting or reading the process throws; a
        /// command that itself exits with -1 looks the same to callers.
        /// </summary>
        public static int RunCommand(Session session, string command, string parameter)
        {
            var pi = new ProcessStartInfo();
            pi.CreateNoWindow = true;
            pi.UseShellExecute = false;
            pi.RedirectStandardOutput = true;
            pi.RedirectStandardError = true;
            pi.FileName = command;
            pi.WindowStyle = ProcessWindowStyle.Hidden;
            pi.Arguments = parameter;
            try
            {
                using (var proc = Process.Start(pi))
                {
                    // Standard error is read alongside, so neither full pipe can block the command.
                    var errors = proc.StandardError.ReadToEndAsync();
                    string log = proc.StandardOutput.ReadToEnd() + errors.Result;
                    proc.WaitForExit();
                    GeneralSupport.Log(session, log);
                    return proc.ExitCode;
                }
            }
            catch (Exception e)
            {
                GeneralSupport.Log(session, "Failed to run '" + command + " " + parameter + "' error='" + e.Message + "'");
            }
            return -1;
        }

        /// <summary>
        /// An exit code of 0 from the show command counts as the rule existing. Any other code,
        /// including -1 from a failed start, reads as absent.
        /// </summary>
        public bool CheckFirewallRuleExists(Session session, string ruleName)
        {
            return (RunCommand(session, "netsh.exe", "advfirewall firewall show rule name = \"" + ruleName + "\"") == 0);
        }

        public void AddFirewallRuleExists(Session session, string ruleName, string dir, string executablePath)
        {
            // The exit code is not returned. The result appears only in the session log, written
            // by RunCommand.
            RunCommand(session, "netsh.exe", "advfirewall firewall add rule name=\"" + ruleName + "\" dir=\"" + dir + "\" action=allow program=\"" + executablePath + "\" enable=yes");
        }

        public void DeleteFirewallRuleExists(Session session, string ruleName)
        {
            RunCommand(session, "netsh.exe", "advfirewall firewall delete rule name=\"" + ruleName + "\"");
        }

        protected string VersionName { get; private set; }
    }
}
