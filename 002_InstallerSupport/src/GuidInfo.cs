using System;

namespace InstallerSupport
{
    public class GuidInfo
    {
        /// <summary>
        /// RegNumber and RegLanguage are carried along but not read by any code here.
        /// </summary>
        public GuidInfo(string code, string hostGuid, int year, int version, int minorVersion, string regNumber, string regLanguage)
        {
            Code = code;
            HostGuid = hostGuid;
            Year = year;
            Version = version;
            MinorVersion = minorVersion;

            RegNumber = regNumber;
            RegLanguage = regLanguage;
        }

        /// <summary>
        /// The codename of this build. Shows up in msi log as F.codename, each codename has a 1:1 mapping with an MSI feature.
        /// </summary>
        public string Code { get; }
        /// <summary>
        /// The hostGuid of this build. See also: https://stackoverflow.com/questions/10947972/what-does-the-productcode-in-msi-installer-stands-for
        /// </summary>
        public string HostGuid { get; }
        /// <summary>
        /// Release year, e.g., 2026
        /// </summary>
        public int Year { get; }
        /// <summary>
        /// Release version, e.g., version 30
        /// </summary>
        public int Version { get; }
        /// <summary>
        /// Release minor version, e.g., minor version 1
        /// </summary>
        public int MinorVersion { get; }
        /// <summary>
        /// A posterior for future release, not used so far.
        /// Registry number.
        /// </summary>
        public string RegNumber { get; }
        /// <summary>
        /// A posterior for future release, not used so far.
        /// Registry language.
        /// </summary>
        public string RegLanguage { get; }

        /// <summary>
        /// Generates the list of currently supported guid information.
        /// </summary>
        /// <returns>An array of all supported product guids.</returns>
        public static GuidInfo[] GetSupportedGuidInfo()
        {
            // Each Code must match an MSI feature named F.<Code> for CheckSelectedFeatures to
            // count it. HostGuid is either a product code in braces or a version-numbered
            // Illustrator.Application identifier.
            var productGuids = new GuidInfo[]
            {
                new GuidInfo("AICCPrerelease",	"{729DE082-BBF9-4726-A81C-F9924C001085}",	2023,	27,	0,	""  ,  ""),
                new GuidInfo("AICCBeta",        "{1ADBF44C-10CA-4C93-BDC5-F48602B6846A}", 2025, 29, 0, "", ""),
                new GuidInfo("AICC2025",	"Illustrator.Application.29",	2025,	29,	3,	""  ,  ""),
                new GuidInfo("AICC2024",	"Illustrator.Application.28",	2024,	28,	7,	""  ,  "")
            };

            return productGuids;
        }
    }
}
