/*
 * Adds the custom-action entry points to PhotoshopInstallationInfo: building one host for each
 * supported GuidInfo, recording whether a detected host's minor version is supported, and
 * installing or removing the UXP panel. The panel actions read the agent path, package and panel
 * id from session properties and run the agent through RunCommand. The exit code is only logged,
 * not returned.
 */
using System.Collections.Generic;

namespace InstallerSupport
{
    /// <summary>
    /// What the custom actions add to PhotoshopInstallationInfo.
    /// </summary>
    internal partial class PhotoshopInstallationInfo
    {
        /// <summary>
        /// Adobe's Unified Plugin Installer Agent, the product's UXP panel package (.ccx) and the
        /// panel's id, as the package sets them.
        /// </summary>
        private const string kUxpAgentPathPropertyName = "D.UxpAgentPath";
        private const string kUxpPanelPackagePropertyName = "D.UxpPanelPackage";
        private const string kUxpPanelIdPropertyName = "P.UxpPanelId";

        public static IList<InstallationInfo> GetSupportedPhotoshopVersions(Session session)
        {
            return GetSupportedVersions(guid => new PhotoshopInstallationInfo(guid.Code, guid.HostGuid, guid.Version, guid.MinorVersion));
        }

        public static void DetectMinorVersion(Session session, GuidInfo guidInfo)
        {
            var host = new PhotoshopInstallationInfo(guidInfo.Code, guidInfo.HostGuid, guidInfo.Version, guidInfo.MinorVersion);
            // The host is built only to get its installed-property name; RecordMinorVersionSupport
            // returns early when that property is empty.
            RecordMinorVersionSupport(session, guidInfo, host.GetInstalledPropertyName());
        }

        public static void AddUxpPanel(Session session)
        {
            RunUxpAgent(session, "/install", session[kUxpPanelPackagePropertyName]);
        }

        public static void DeleteUxpPanel(Session session)
        {
            // Removal passes the panel id, while install passes the package path.
            RunUxpAgent(session, "/remove", session[kUxpPanelIdPropertyName]);
        }

        /// <summary>
        /// The agent exits with 0 on success.
        /// </summary>
        private static void RunUxpAgent(Session session, string command, string panel)
        {
            // The panel is quoted so that a path with spaces stays one argument: "/remove" and
            // "abc" give /remove "abc".
            int exitCode = RunCommand(session, session[kUxpAgentPathPropertyName], command + " \"" + panel + "\"");
            if (exitCode == 0)
            {
                GeneralSupport.Log(session, "UXP panel '" + panel + "': " + command + " succeeded.");
            }
            else
            {
                GeneralSupport.Log(session, "UXP panel '" + panel + "': " + command + " failed with exit code " + exitCode + ".");
            }
        }
    }
}
