/*
 * Identifies the running Windows version and edition, using Environment.OSVersion and WMI queries
 * on Win32_OperatingSystem. ProductType "1" marks a workstation, and any other value is treated as
 * a server-class system. IsApprovedOS accepts a system when any of four version checks matches.
 * Each check runs its own WMI queries when called, so nothing is cached between calls.
 */
using System;
using System.Linq;
using System.Management;


namespace GaldaLia
{
    class OSDetector
    {
        #region ProductType
        //The ProductType member tells you the type of operating system that is currently running. 
        //ProductType   Operating System Description
        //1             Workstation
        //2             Domain Controller
        //3             Server
        #endregion

        public OSDetector()
        {
        }

        /// <summary>
        /// Packs major and minor into one number: 6.1 gives 60100 and 10.0 gives 100000.
        /// </summary>
        public int getPlatformVersion()
        {
            int majVer = Environment.OSVersion.Version.Major;
            int minVer = Environment.OSVersion.Version.Minor;
            int osCode = majVer * 10000 + minVer * 100;
            return osCode;
        }

        /// <summary>
        /// The checks run in order and the first match returns true; each check queries WMI again.
        /// </summary>
        public bool IsApprovedOS(int platform)
        {
            #region Approved/Confirmed Operating Systems
            // These are the operating systems that we have already tested and verified our hardening
            // settings.

            // Windows 2008 R2 Server x64
            if (IsServer2008R2())
            {
                return true;
            }

            if (IsServer2012R2())
            {
                return true;
            }

            if(IsWin81())
            {
                return true;
            }

            if (IsWin10orHigher())
            {
                return true;
            }
            #endregion

            return false;
        }

        /// <summary>
        /// If WMI returns several rows, the last one wins; with no rows the result is an empty
        /// string.
        /// </summary>
        public string GetOSProductType()
        {
            string productType = string.Empty;
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select ProductType from Win32_OperatingSystem");
            foreach (ManagementObject queryObj in searcher.Get())
            {
                productType = queryObj["ProductType"].ToString();
            }
            return productType;
        }

        /// <summary>
        /// Matches version 6.1 on any system whose ProductType is not "1".
        /// </summary>
        public bool IsServer2008R2()
        {
            bool status = false;
            int majVer = Environment.OSVersion.Version.Major;
            int minVer = Environment.OSVersion.Version.Minor; 
            string productType = string.Empty;            
            //Getting OS product type
            productType = GetOSProductType();

            if (Environment.OSVersion.Platform == PlatformID.Win32NT && majVer == 6 && minVer == 1 && productType != "1")
                status = true;

            return status;
        }

        /// <summary>
        /// Matches any major-6 system with minor 2 or higher whose ProductType is not "1", so both
        /// 6.2 and 6.3 match.
        /// </summary>
        public bool IsServer2012R2()
        {
            bool status = false;
            int majVer = Environment.OSVersion.Version.Major;
            int minVer = Environment.OSVersion.Version.Minor; 
            string productType = string.Empty;            
            //Getting OS product type
            productType = GetOSProductType();

            if (Environment.OSVersion.Platform == PlatformID.Win32NT && majVer == 6 && minVer >= 2 && productType != "1")
                status = true;

            return status;
        }

        /// <summary>
        /// Requires major version exactly 6 with minor 2 or higher on a workstation.
        /// </summary>
        public bool IsWin8orHigher()
        {
            bool status = false;
            int majVer = Environment.OSVersion.Version.Major;
            int minVer = Environment.OSVersion.Version.Minor; 
            string productType = string.Empty;
            //Getting OS product type
            productType = GetOSProductType();

            if (Environment.OSVersion.Platform == PlatformID.Win32NT && majVer == 6 && minVer >= 2 && productType == "1")
                status = true;

            return status;
        }

        /// <summary>
        /// Matches version 6.2 on a workstation only.
        /// </summary>
        public bool IsWin8()
        {
            bool status = false;
            int majVer = Environment.OSVersion.Version.Major;
            int minVer = Environment.OSVersion.Version.Minor; 
            string productType = string.Empty;

            //Getting OS product type
            productType = GetOSProductType();

            if (Environment.OSVersion.Platform == PlatformID.Win32NT && majVer == 6 && minVer == 2 && productType == "1")
                status = true;

            return status;
        }

        /// <summary>
        /// WQL LIKE with % matches any version string that starts with "6.3"; the result is true if
        /// at least one row comes back.
        /// </summary>
        public bool IsWin81()
        {
            var productInfo = false;
            ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("select * from Win32_OperatingSystem where Version like '6.3%' and ProductType = '1'");
            foreach (ManagementObject managementObject in moSearcher.Get())
            {
                productInfo = true;
            }
            return productInfo;
        }

        public bool IsWin10()
        {
            var productInfo = false;
            // Same pattern as IsWin81, but for version strings that start with "10.0".
            ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("select * from Win32_OperatingSystem where Version like '10.0%' and ProductType = '1'");
            foreach (ManagementObject managementObject in moSearcher.Get())
            {
                productInfo = true;
            }
            return productInfo;
        }

        /// <summary>
        /// Parses the major part of the first row's Version, so "10.0.22631" gives 10 and true,
        /// while "6.3.9600" gives 6 and false. Any exception, including First on an empty result,
        /// gives false.
        /// </summary>
        public bool IsWin10orHigher()
        {
            bool productInfo = false;
            try
            {
                var os = new ManagementObjectSearcher("select Version from Win32_OperatingSystem").Get().Cast<ManagementObject>().First();
                if (os["Version"] != null)
                {
                    // get first substring which contains Major version
                    int majorVersion = Convert.ToInt32(os["Version"].ToString().Split('.')[0]);
                    productInfo = majorVersion >= 10;
                }
            }
            catch (Exception)
            {

            }

            return productInfo;

        }
        /// <summary>
        /// Returns the OperatingSystemSKU and passes the Caption out. With no rows the SKU is 0 and
        /// the name is empty, and a later row overwrites an earlier one.
        /// </summary>
        public UInt32 GetWindowsEdition(out string editionName)
        {
            editionName = string.Empty;
            UInt32 oSType = 0;

            ManagementObjectSearcher editonSearcher = new ManagementObjectSearcher("Select Caption from Win32_OperatingSystem");
            foreach (ManagementObject queryObj in editonSearcher.Get())
            {               
                editionName = queryObj["Caption"].ToString();                
            }

            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select OperatingSystemSKU from Win32_OperatingSystem");
            foreach (ManagementObject queryObj in searcher.Get())
            {
                // Unboxes directly, so this requires the WMI property to arrive as a UInt32.
                oSType = (UInt32)queryObj["OperatingSystemSKU"];
            }
            
            return oSType;
        }
    }   
}
