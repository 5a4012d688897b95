/*
 * Entry points that the installer calls as custom actions. Each one is a thin wrapper that passes
 * the session to GeneralSupport, GuidInfo or one of the InstallationInfo types, and every return
 * statement yields Success. Results therefore travel only through session properties, so a
 * detection action must run before any condition or dialog that reads its properties. Only
 * EnableAnalytics catches exceptions itself; the other wrappers depend on what the called code
 * does.
 */
using System;
using System.Collections.Generic;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System.Windows.Forms;
using Utils;

namespace InstallerSupport
{
    public class InstallerSupport
    {
        /// <summary>
        /// GeneralSupport.DetectFme catches its own exceptions, so no handler is needed here.
        /// </summary>
        [CustomAction]
        public static ActionResult DetectFme(Session session)
        {
            GeneralSupport.DetectFme(session);

            return ActionResult.Success;
        }

        /// <summary>
        /// An exception, for example from the registry writes, is reported as an installer Error
        /// message, and the action still returns Success.
        /// </summary>
        [CustomAction]
        public static ActionResult EnableAnalytics(Session session)
        {
            GeneralSupport.Log(session, "***** EnableAnalytics Start ******");

            try
            {
                GeneralSupport.EnableAnalytics(session);
            }
            catch (Exception e)
            {
                GeneralSupport.Error(session, "Exception:" + e.Message);
            }

            GeneralSupport.Log(session, "***** EnableAnalytics End ******");
            return ActionResult.Success;
        }

        /// <summary>
        /// Detection runs before the REMOVE test, so its properties are set even during removal.
        /// When no version is available, P.NoHostsFound becomes "1".
        /// </summary>
        [CustomAction]
        public static ActionResult FindInstalledIllustratorVersions(Session session)
        {
            IList<InstallationInfo> hostInstallations = IllustratorInstallationInfo.GetSupportedIllustratorVersions(session);
            InstallationInfo.FindInstalledVersions(session, hostInstallations);
            // This is a case-insensitive substring test: REMOVE=F.General,F.Other returns early,
            // while REMOVE=ALL does not contain the text and goes on to the availability check.
            if (session["REMOVE"] != "" && session["REMOVE"].IndexOf("F.General", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ActionResult.Success;
            }
            if (InstallationInfo.AreAnyVersionsAvailable(session, hostInstallations) == false)
            {
                session["P.NoHostsFound"] = "1";
                // The Installed property is non-empty only when the product is already installed,
                // so a first install skips setting ARPNOREPAIR and ARPNOMODIFY to "0".
                if (session["Installed"] != "")
                {
                    session["ARPNOREPAIR"] = "0";
                    session["ARPNOMODIFY"] = "0";
                }
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Follows the same flow as FindInstalledIllustratorVersions and also copies P.LanguageCode
        /// into BINARY_LANGUAGE. That copy is skipped when the REMOVE test returns early.
        /// </summary>
        [CustomAction]
        public static ActionResult FindInstalledPhotoshopVersions(Session session)
        {
            IList<InstallationInfo> hostInstallations = PhotoshopInstallationInfo.GetSupportedPhotoshopVersions(session);
            InstallationInfo.FindInstalledVersions(session, hostInstallations);
            if (session["REMOVE"] != "" && session["REMOVE"].IndexOf("F.General", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ActionResult.Success;
            }
            if (InstallationInfo.AreAnyVersionsAvailable(session, hostInstallations) == false)
            {
                session["P.NoHostsFound"] = "1";
                if (session["Installed"] != "")
                {
                    session["ARPNOREPAIR"] = "0";
                    session["ARPNOMODIFY"] = "0";
                }
            }
            session["BINARY_LANGUAGE"] = session["P.LanguageCode"];
            return ActionResult.Success;
        }

        /// <summary>
        /// Runs one CheckIfInstalled, which leaves its result in session properties; the next two
        /// wrappers work the same way.
        /// </summary>
        [CustomAction]
        public static ActionResult FindInstalledMPVersions(Session session)
        {
            var mpInstallationInfo = new MAPublisherInstallationInfo();
            mpInstallationInfo.CheckIfInstalled(session);
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult FindInstalledGIVersions(Session session)
        {
            var giInstallationInfo = new GeographicImagerInstallationInfo();
            giInstallationInfo.CheckIfInstalled(session);
            return ActionResult.Success;
        }


        [CustomAction]
        public static ActionResult UninstallNsis(Session session)
        {

            var mpInstallationInfo = new MAPublisherInstallationInfo();
            mpInstallationInfo.UninstallNsis(session);
            return ActionResult.Success;
        }

        /// <summary>
        /// Sets ComponentValid to "1" if any supported code's feature is, or will be, installed
        /// locally according to CheckFeatureInstallationState, and to "0" otherwise. The feature
        /// name is "F." plus the code, such as F.AICC2025, and codes with no such feature in the
        /// package are skipped.
        /// </summary>
        [CustomAction]
        public static ActionResult CheckSelectedFeatures(Session session)
        {
            session["ComponentValid"] = "1";//MSI_Frag_Features_PI_ComponentValid

            foreach (GuidInfo info in GuidInfo.GetSupportedGuidInfo())
            {
                if (session.Features.Contains("F." + info.Code))
                {
                    // One selected feature is enough to keep the ComponentValid property at 1.
                    if (GeneralSupport.CheckFeatureInstallationState(session.Features["F." + info.Code]))
                    {
                        return ActionResult.Success;
                    }
                }
            }
            session["ComponentValid"] = "0";
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult FindInstalledGeoExpress(Session session)
        {
            var geInstallationInfo = new GeoExpressInstallationInfo();
            geInstallationInfo.CheckIfInstalled(session);
            return ActionResult.Success;
        }

        /// <summary>
        /// The caller sets the MessageBox* properties before this action and reads MessageBoxResult
        /// after it.
        /// </summary>
        [CustomAction]
        public static ActionResult ShowMessageBox(Session session)
        {
            GeneralSupport.ShowMessageBox(session);
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult AddPanel(Session session)
        {
            PhotoshopInstallationInfo.AddUxpPanel(session);
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult DeletePanel(Session session)
        {
            PhotoshopInstallationInfo.DeleteUxpPanel(session);
            return ActionResult.Success;
        }


        /// <summary>
        /// Calls DetectMinorVersion once per entry of GetSupportedGuidInfo, which currently returns
        /// four entries.
        /// </summary>
        [CustomAction]
        public static ActionResult DetectMinorVersion(Session session)
        {
            foreach (var v in GuidInfo.GetSupportedGuidInfo())
            {
                PhotoshopInstallationInfo.DetectMinorVersion(session, v);
            }
            return ActionResult.Success;
        }

        
        [CustomAction]
        public static ActionResult DetectAIMinorVersion(Session session)
        {
            foreach (var v in GuidInfo.GetSupportedGuidInfo())
            {
                IllustratorInstallationInfo.DetectMinorVersion(session, v);
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// The bool result of DeleteAppDataFolder is discarded, so a failed deletion still returns
        /// Success.
        /// </summary>
        [CustomAction]
        public static ActionResult DeleteAddDataFolder(Session session)
        {
            GeneralSupport.DeleteAppDataFolder(session);
            return ActionResult.Success;
        }

        /// <summary>
        /// MigrateDataFromPreviousVersion always returns true when it returns at all; an exception
        /// from its copy propagates out of this action.
        /// </summary>
        [CustomAction]
        public static ActionResult MigrateDataFromPreviousVersion(Session session)
        {
            GeneralSupport.MigrateDataFromPreviousVersion(session);
            return ActionResult.Success;
        }


        /// <summary>
        /// Builds the same version list as the detection action and passes it to
        /// InstallationInfo.EnableFirewall; the Photoshop action below does the same.
        /// </summary>
        [CustomAction]
        public static ActionResult EnableFirewallOnIllustrators(Session session)
        {
            IList<InstallationInfo> hostInstallations = IllustratorInstallationInfo.GetSupportedIllustratorVersions(session);
            InstallationInfo.EnableFirewall(session, hostInstallations);
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult EnableFirewallOnPhotoshop(Session session)
        {
            IList<InstallationInfo> hostInstallations = PhotoshopInstallationInfo.GetSupportedPhotoshopVersions(session);
            InstallationInfo.EnableFirewall(session, hostInstallations);
            return ActionResult.Success;
        }


    }
}
