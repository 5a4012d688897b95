using System.Collections.Generic;

namespace InstallerSupport
{
    /// <summary>
    /// What the custom actions add to IllustratorInstallationInfo.
    /// </summary>
    internal partial class IllustratorInstallationInfo
    {
        /// <summary>
        /// One entry for each supported version in GuidInfo.
        /// </summary>
        public static IList<InstallationInfo> GetSupportedIllustratorVersions(Session session)
        {
            List<InstallationInfo> supportedVersions = new List<InstallationInfo>();
            foreach (GuidInfo guid in GuidInfo.GetSupportedGuidInfo())
            {
                supportedVersions.Add(new IllustratorInstallationInfo(guid.Code, guid.HostGuid, guid.Version, guid.MinorVersion));
            }
            return supportedVersions;
        }

        public static void DetectMinorVersion(Session session, GuidInfo guidInfo)
        {
            var host = new IllustratorInstallationInfo(guidInfo.Code, guidInfo.HostGuid, guidInfo.Version, guidInfo.MinorVersion);
            RecordMinorVersionSupport(session, guidInfo, host.GetInstalledPropertyName());
        }
    }
}
