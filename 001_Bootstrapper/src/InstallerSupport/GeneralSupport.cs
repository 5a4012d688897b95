/*
 * Supports an installer bootstrapper with Windows helpers: reading a file's PE header to tell
 * 32-bit from 64-bit executables, pruning cached MSI packages whose version is not registered
 * under the product's HKLM key, and deleting leftover files that match a fixed list of name
 * patterns in each given install folder. It also shows a customized message box with an optional
 * link and checks the running OS version through RtlGetVersion. MSI pruning first calls
 * FindInstalledMSIFileNamePrefix, then deletes files against the prefix set it returns. The other
 * helpers are independent static calls that share only the class constants and the interop struct.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Permissions;
using System.Windows.Forms;
using Microsoft.Win32;
using Utils.MessageBoxExLib;

using MessageBox = Utils.MessageBoxExLib.MessageBoxExManager;

namespace InstallerSupport
{
    public class GeneralSupport
    {
        private const string kEntryKeyPath = @"SOFTWARE\Evviza\Geographic Imager";

        /// <summary>
        /// Name of the string value read from each product subkey; its text becomes the version
        /// part of an MSI file-name prefix.
        /// </summary>
        private const string kKeyVersion = "Version";

        /// <summary>
        /// Returns an NTSTATUS, 0 on success, and fills the struct passed by reference in place.
        /// </summary>
        [DllImport("ntdll.dll", EntryPoint = "RtlGetVersion", CharSet = CharSet.Unicode, SetLastError = true),
         SecurityCritical]
        internal static extern int RtlGetVersion(ref OSVERSIONINFOEX versionInfo);

        public static void Log(Session session, string message)
        {
        }

        #region GetBinaryType

        /// <summary>
        ///     http://msdn.microsoft.com/en-us/library/ms680547.aspx
        ///     Retrieves certain types of information about an executable file.
        ///     GetBinaryType
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static BinaryType? GetBinaryType(string path)
        {
            // Opens the file read-only; FileStream throws if the path is missing or locked, so
            // null comes back only for a file that is readable but short or not a PE image.
            using (
                var fs =
                    new FileStream(path,
                                   FileMode.Open, FileAccess.Read))
            using (BinaryReader br = new BinaryReader(fs))
            {
                // The PE format keeps the PE header offset as a 4-byte value at 0x3c; each bounds
                // check before a read returns null for a file too short to hold the next field,
                // instead of letting the reader throw.
                fs.Seek(0x3c, SeekOrigin.Begin);
                if (fs.Position + 4 > fs.Length)
                {
                    return null;
                }
                int peOffset = br.ReadInt32();
                // Seek from the beginning throws rather than returning null if the stored offset
                // is negative.
                fs.Seek(peOffset, SeekOrigin.Begin);
                if (fs.Position + 4 > fs.Length)
                {
                    return null;
                }
                uint peHead = br.ReadUInt32();
                // Any value other than the PE signature means the file is not a PE image.
                if (peHead != 0x00004550)
                {
                    return null;
                }
                if (fs.Position + 2 > fs.Length)
                {
                    return null;
                }
                // The two bytes right after the signature are the COFF machine field; for example,
                // 0x8664 maps to SCS_64BIT_BINARY, and any machine value other than the two listed
                // returns null.
                switch (br.ReadUInt16())
                {
                    case 0x014c:
                        return BinaryType.SCS_32BIT_BINARY;

                    case 0x8664:
                        return BinaryType.SCS_64BIT_BINARY;

                    default:
                        return null;
                }
            }
        }

        #endregion GetBinaryType


        #region 删除无用的MSI文件

        /// <summary>
        /// Builds one prefix per subkey of HKLM\SOFTWARE\Evviza\&lt;productName&gt; that has a
        /// string Version value. For example, msiName "Setup" and Version "6.2.1" give
        /// "Setup.6.2.1". Returns an empty set if either key is absent.
        /// </summary>
        private static HashSet<string> FindInstalledMSIFileNamePrefix(string productName, string msiName)
        {
            HashSet<string> installedMSIList = new HashSet<string>();
            // Opens HKLM with the X64 view argument; a null base key ends the search with an empty
            // set.
            using (var rootKey = RegistryExtensions.OpenBaseKey(RegistryHive.LocalMachine, RegistryExtensions.RegistryHiveType.X64, false))
            {
                if (rootKey == null)
                    return installedMSIList;

                string mainKeyPath = @"SOFTWARE\Evviza\" + productName;
                using (var mainKey = rootKey.OpenSubKey(mainKeyPath))
                {
                    if (mainKey != null)
                    {
                        var subKeyNames = mainKey.GetSubKeyNames();
                        if (subKeyNames != null && subKeyNames.Length > 0)
                        {
                            foreach (var subKeyName in subKeyNames)
                            {
                                // Each subkey is one product entry; subkeys without a non-empty
                                // string Version are skipped, and equal prefixes collapse into one
                                // entry in the HashSet.
                                using (RegistryKey currentProductKey = mainKey.OpenSubKey(subKeyName))
                                {
                                    if (currentProductKey != null)
                                    {
                                        string currentProductVersion = currentProductKey.GetValue(kKeyVersion) as string;
                                        if (!string.IsNullOrEmpty(currentProductVersion))
                                        {
                                            string msiFileNamePrefix = msiName + '.' + currentProductVersion;
                                            installedMSIList.Add(msiFileNamePrefix);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return installedMSIList;
        }

        /// <summary>
        /// 删除当前64位机器上未安装的MSI文件，解决开源BUG 19165
        /// </summary>
        /// <param name="productName">注册表中的产品名称 可能不是wix中的名称</param>
        /// <param name="msiName">MSI文件名称</param>
        /// <returns></returns>
        public static void RemoveNonusefulMSIFiles(string productName, string msiName)
        {
            // 遍历注册表找到已注册MSI的名称
            // 遍历C:\ProgramData\Evviza\Installer 所有的msi文件
            // 如果以msiName开头 而且在注册表名称不存在的，则删除。
            var installedMSIList = FindInstalledMSIFileNamePrefix(productName, msiName);

            // Files are looked up under CommonApplicationData\Evviza\Installer. EnumerateFiles
            // throws DirectoryNotFoundException if that folder does not exist.
            DirectoryInfo dirEvvizaInstallerData = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Evviza\Installer");

            // Only names of the form msiName, a dot, then anything are considered, and a file is
            // kept when its name begins with any registered prefix, ignoring case. For example,
            // with prefixes {"Setup.6.2.1"}, Setup.6.2.1.msi is kept and Setup.6.1.0.msi is
            // deleted; with an empty prefix set every matching file is deleted.
            foreach (var file in dirEvvizaInstallerData.EnumerateFiles(msiName + ".*"))
            {
                bool fileNameExist = false;
                foreach(var fileNamePrefix in installedMSIList)
                {
                    if(file.Name.StartsWith(fileNamePrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        fileNameExist = true;
                        break;
                    }
                }

                if(!fileNameExist)
                {
                    // Delete errors are not caught here, so one file that cannot be deleted ends
                    // the loop and the exception reaches the caller.
                    file.Delete();
                }
            }
        }

        #endregion 删除无用的MSI文件


        #region NSIS遗留的文件处理 BUG 19167

        /// <summary>
        /// These are search patterns, not paths: EnumerateFiles treats * as a wildcard, so entries
        /// containing * match every fitting file, while the others match one exact name, top-level
        /// folder only.
        /// </summary>
        private static string[] needRemoveFilesWithWildcard = new string[]
            {
                "gdal110.dll"
              , "GeoCalc.dll"
              , "GeoCalcUI.dll"
              , "GeoCoreDLL.dll"
              , "GeoReferenceManager.dll"
              , "FortKnoxCoreGI.dll"
              , "FortKnoxGuiGI.dll"
              , "WindowLibGI.dll"
              , "lti_dsdk_9.0.dll"
              , "lti_lidar_dsdk_1.1.dll"
              , "NCSEcw.dll"
              , "NCSEcw33.dll"
              , "NCSEcwC33.dll"
              , "NCScnet33.dll"
              , "NCSUtil33.dll"
              , "GeoTransform.dll"
              , "Qt*_IXTEVO4.dll"
              , "xerces-c_3_0.dll"
              , "xsec_1_5.dll"
              , "libpq.dll"
              , "geos_c.dll"
              , "PoDoFo.dll"
              , "freetype235MT.dll"
              , "boost_system-vc80-mt-1_35.dll"
              , "FileGDBAPI.dll"
              , "sisl.dll"
              , "zlib.dll"
              , "RecomputeDimBlock_3.09_10.tx"
              , "TD_Alloc_3.09_10.dll"
              , "TD_Db_3.09_10.dll"
              , "TD_DbRoot_3.09_10.dll"
              , "TD_Ge_3.09_10.dll"
              , "TD_Gi_3.09_10.dll"
              , "TD_Gs_3.09_10.dll"
              , "TD_Root_3.09_10.dll"
              , "TD_SpatialIndex_3.09_10.dll"
              , "TG_Db_3.09_10.tx"
              , "TG_Dgn7IO_3.09_10.tx"
              , "TG_DwgDb_3.09_10.tx"
              , "proj.dll"
              , "NCScnet4.dll"
              , "NCSEcw4_RO.dll"
              , "NCSUtil4.dll"

              , "gdal19.dll"
              , "gdal17.dll"
              , "lti_dsdk_dll.dll"
              , "bmgttp32.dll"
              , "GeoCalcPBW.dll"
              , "GMLCore.dll"
              , "Pathan.dll"
              , "xerces-c_2_7.dll"
              , "xsec_1_3_0.dll"
              , "GDALImgLibrary.dll"
              , "lti_dsdk.dll"
              , "lti_lidar_dsdk.dll"

              , "TD_Alloc_3.08_10.dll"
              , "TD_Db_3.08_10.dll"
              , "TD_DbRoot_3.08_10.dll"
              , "TD_Ge_3.08_10.dll"
              , "TD_Gi_3.08_10.dll"
              , "TD_Gs_3.08_10.dll"
              , "TD_Root_3.08_10.dll"
              , "TD_SpatialIndex_3.08_10.dll"
              , "TG_Db_3.08_10.tx"
              , "TG_Dgn7IO_3.08_10.tx"
              , "TG_DwgDb_3.08_10.tx"
              , "RecomputeDimBlock_3.08_10.tx"
              , "oless.dll"
              , "TD_Zlib.dll"

              , "libGLESv2.dll"
              , "libEGL.dll"
              , "QtWebEngine*.pak"
              , "icudtl.dat"
              , "gdal202.dll"
              , "lti_dsdk_9.5.dll"
              , "Qt5*_IXTEVO.dll"
              , "QtWebEngineProcess.exe"
              , "xerces-c_3_1.dll"
              , "xsec_1_6.dll"
              , "spatialindex64.dll"
              , "spatialindex.dll"

              , "TD_Alloc_4.3_14.dll"
              , "TD_Db_4.3_14.dll"
              , "TD_DbRoot_4.3_14.dll"
              , "TD_Ge_4.3_14.dll"
              , "TD_Gi_4.3_14.dll"
              , "TD_Gs_4.3_14.dll"
              , "TD_Root_4.3_14.dll"
              , "TD_SpatialIndex_4.3_14.dll"
              , "TG_Db_4.3_14.tx"
              , "TG_Dgn7IO_4.3_14.tx"
              , "TG_DwgDb_4.3_14.tx"
              , "RecomputeDimBlock_4.3_14.tx"

            };

        /// <summary>
        /// Deletes every file matching each pattern in each given folder, without descending into
        /// subfolders.
        /// </summary>
        public static void CheckAndDeleteNSISFilesManually(List<string> adobePathList)
        {
            foreach (var productInstallPath in adobePathList)
            {
                foreach (var wildcardFileName in needRemoveFilesWithWildcard)
                {
                    // The try covers one pattern at a time, so a missing folder or a file that
                    // cannot be deleted silently skips the rest of that pattern's matches and the
                    // loop goes on with the next pattern.
                    try
                    {
                        DirectoryInfo productInstallDir = new DirectoryInfo(productInstallPath);
                        foreach (var file in productInstallDir.EnumerateFiles(wildcardFileName))
                        {
                            file.Delete();
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }
        #endregion NSIS遗留的文件处理 BUG 19167



        #region 弹出提示框 BUG 20265

        public static string ShowCustomizedMessageBox(string caption, string content, string linkText, string linkUrl, MessageBoxExIcon icon, MessageBoxButtons buttons)
        {
            // Created with a null owner argument; all properties are set before Show, whose string
            // result is returned unchanged.
            var mbox = MessageBox.CreateMessageBox(null);
            mbox.Caption = caption;
            mbox.Text = content;
            // The link is added only when both its text and URL are non-empty; otherwise the box
            // shows plain text.
            if (!string.IsNullOrEmpty(linkText) && !string.IsNullOrEmpty(linkUrl))
            {
                mbox.SetWordLink(linkText, linkUrl);
            }
            mbox.AddButtons(buttons);
            mbox.Icon = icon;
            return mbox.Show();
        }

        #endregion 弹出提示框 BUG 20265


        public static bool CheckOSIfSupported()
        {
            var osInfo = new OSVERSIONINFOEX();
            osInfo.OSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));
            // A nonzero NTSTATUS is reported as unsupported, so a failed version query blocks
            // rather than allows.
            int retValue = RtlGetVersion(ref osInfo);
            if(retValue != 0)
            {
                return false;
            }

            int major = osInfo.MajorVersion;
            int minor = osInfo.MinorVersion;

            // The OS language is passed together with major and minor to MSIHelper.CheckOSVersion,
            // and its answer is returned as is.
            var os = Bootstrapper.LangHelper.GetOSLanguage();

            return Bootstrapper.MSIHelper.CheckOSVersion(major, minor, os);
        }

        #region Associated Structures

        /// <summary>
        /// Unmanaged layout handed to RtlGetVersion; field order and sizes must stay as declared,
        /// since the Unicode charset makes CSDVersion 128 UTF-16 characters and the size field
        /// counts the whole marshaled struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct OSVERSIONINFOEX
        {
            // The OSVersionInfoSize field must be set to Marshal.SizeOf(typeof(OSVERSIONINFOEX))
            internal int OSVersionInfoSize;
            internal int MajorVersion;
            internal int MinorVersion;
            internal int BuildNumber;
            internal int PlatformId;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            internal string CSDVersion;

            // Maintenance string for PSS usage
            internal ushort ServicePackMajor;
            internal ushort ServicePackMinor;
            internal short SuiteMask;
            internal byte ProductType;
            internal byte Reserved;
        }

        /// <summary>
        /// Values mirror the SCS_* constants of the Win32 GetBinaryType function; the GetBinaryType
        /// method here returns only the 32-bit or 64-bit member, or null.
        /// </summary>
        public enum BinaryType : uint
        {
            SCS_32BIT_BINARY = 0, // A 32-bit Windows-based application
            SCS_64BIT_BINARY = 6, // A 64-bit Windows-based application.
            SCS_DOS_BINARY = 1, // An MS-DOS – based application
            SCS_OS216_BINARY = 5, // A 16-bit OS/2-based application
            SCS_PIF_BINARY = 3, // A PIF file that executes an MS-DOS – based application
            SCS_POSIX_BINARY = 4, // A POSIX – based application
            SCS_WOW_BINARY = 2 // A 16-bit Windows-based application
        }

        #endregion Associated Structures
    }
}
