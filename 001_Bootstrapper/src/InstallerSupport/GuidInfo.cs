namespace InstallerSupport
{
    /// <summary>
    /// Stores information about Photoshop GUIDs.
    /// </summary>
    public class GuidInfo
    {
        /// <summary>
        /// Initializes a new instance of the GuidInfo class.
        /// </summary>
        /// <param name="code">Version code e.g. "CS4".</param>
        /// <param name="hostGuid">Host GUID e.g. "{6B964EA6-BA21-11D3-9180-00A0C9065DBA}"..</param>
        /// <param name="year">Year e.g. 2007.</param>
        /// <param name="version">Version e.g. 11.</param>
        /// <param name="minorVersion">Version e.g. 1.</param>
        public GuidInfo(string code, string hostGuid, int year, int version, int minorVersion, string regNumber, string regLanguage)
        {
            this.Code = code;
            this.HostGuid = hostGuid;
            this.Year = year;
            this.Version = version;
            this.MinorVersion = minorVersion;
            this.RegNumber = regNumber;
            this.RegLanguage = regLanguage;
        }

        /// <summary>
        /// Gets version code e.g. "CS4".
        /// </summary>
        public string Code { get; private set; }

        /// <summary>
        /// Gets "{6B964EA6-BA21-11D3-9180-00A0C9065DBA}"
        /// </summary>
        public string HostGuid { get; private set; }

        /// <summary>
        /// Gets year marketed e.g. 2007
        /// </summary>
        public int Year { get; private set; }

        /// <summary>
        /// Gets version number e.g. 11.
        /// </summary>
        public int Version { get; private set; }

        /// <summary>
        /// Gets supported minor version number e.g. 1.
        /// </summary>
        public int MinorVersion { get; private set; }

        // Registry Key HKEY_CURRENT_USER\Software\Adobe\Photoshop\"120.0" (next pre-release version number "121.0")
        // Registry Key HKEY_CURRENT_USER\Software\Adobe\Photoshop\"140.0" (official release version number "140.0")
        public string RegNumber { get; private set; }

        // Registry Value "uiLanguageKey"
        public string RegLanguage { get; private set; }

        /// <summary>
        /// Gets all the GuidInfo objects describing the supported versions of Photoshop.
        /// </summary>
        /// <returns>GuidInfo objects.</returns>
        public static GuidInfo[] GetSupportedGuidInfo()
        {
            // Several entries share a Code, RegNumber and language value name. The first two
            // entries share a GUID, and PSCC2024 lists one ProgID and two GUIDs. The minor version
            // 0 on the beta entry means any minor version.
            return new GuidInfo[]
            {
                new GuidInfo(
                    "PSCCBeta",
                    "{18455259-BEE7-442C-89FE-DE31ED630B2B}",
                    2025, 26, 0, "190.0", "uiLanguageKey 2025"
                    ),
                new GuidInfo(
                    "PSCC2025",
                    "Photoshop.Application.190, {18455259-BEE7-442C-89FE-DE31ED630B2B}",
                    2025, 26, 10, "190.0", "uiLanguageKey 2025"
                    ),
                new GuidInfo(
                    "PSCC2024",
                    "Photoshop.Application.180, {001CC14F-CE34-48EC-8BDF-B2073FB76287},{1B865BA4-C990-4702-9AB7-334E4AA01ADD}",
                    2024, 25, 12, "180.0", "uiLanguageKey 2024"
                    )
            };
        }
    }
}
