using System;
using System.Collections.Generic;
using System.Linq;

namespace InstallerSupport
{
    /// <summary>
    /// What the custom actions add to the shared host classes.
    /// </summary>
    abstract partial class InstallationInfo
    {
        /// <summary>
        /// One entry for each supported version in GuidInfo.
        /// </summary>
        protected static IList<InstallationInfo> GetSupportedVersions(Func<GuidInfo, InstallationInfo> create)
        {
            return GuidInfo.GetSupportedGuidInfo().Select(create).ToList();
        }

        /// <summary>
        /// For a detected host (its installed property is set), records in
        /// P.&lt;Code&gt;_Minor_Version_Supported whether its D.&lt;Code&gt;_Installed_Minor_Version
        /// reaches the GuidInfo's MinorVersion: "1" or "0". A MinorVersion of 0 takes any minor
        /// version. A host that was not detected is left alone.
        /// </summary>
        protected static void RecordMinorVersionSupport(Session session, GuidInfo guidInfo, string installedPropertyName)
        {
            if (session[installedPropertyName] == "")
            {
                return;
            }

            string installedMinorVersion = session["D." + guidInfo.Code + "_Installed_Minor_Version"];
            int minorVersion;
            bool supported = guidInfo.MinorVersion == 0 ||
                (int.TryParse(installedMinorVersion, out minorVersion) && minorVersion >= guidInfo.MinorVersion);
            session["P." + guidInfo.Code + "_Minor_Version_Supported"] = supported ? "1" : "0";
            GeneralSupport.Log(session, guidInfo.Code + " minor version '" + installedMinorVersion + "' is " + (supported ? "" : "not ") + "supported (supported minor version '" + guidInfo.MinorVersion + "').");
        }
    }
}
