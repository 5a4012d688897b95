/*
 * Adds two Illustrator custom-action helpers. The first builds an IllustratorInstallationInfo for
 * each supported GuidInfo through the shared base helper. The second builds one for a single
 * GuidInfo only to get its installed property name, which it passes to the base minor-version
 * check.
 */
using System.Collections.Generic;

namespace InstallerSupport
{
    /// <summary>
    /// What the custom actions add to IllustratorInstallationInfo.
    /// </summary>
    internal partial class IllustratorInstallationInfo
    {
        public static IList<InstallationInfo> GetSupportedIllustratorVersions(Session session)
        {
            return GetSupportedVersions(guid => new IllustratorInstallationInfo(guid.Code, guid.HostGuid, guid.Version, guid.MinorVersion));
        }

        public static void DetectMinorVersion(Session session, GuidInfo guidInfo)
        {
            var host = new IllustratorInstallationInfo(guidInfo.Code, guidInfo.HostGuid, guidInfo.Version, guidInfo.MinorVersion);
            RecordMinorVersionSupport(session, guidInfo, host.GetInstalledPropertyName());
        }
    }
}
