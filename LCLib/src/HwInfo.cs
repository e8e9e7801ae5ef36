using Microsoft.Win32;
using System;
using System.IO;
using System.Management;

namespace LCLib
{
    /// <summary>
    /// Hardware informations.
    /// </summary>
    public static class HWInfo
    {
        public static string GetDeviceId()
        {
            // The id changes if the OS product id or the first IP-enabled adapter's MAC changes,
            // for example after reinstalling or swapping adapters.
            return Cryptography.MD5Hash(GetWindowProductId() + MacId());
        }

        private static string GetWindowProductId()
        {
            RegistryKey baseKey;
            // Choosing the view by OS bitness makes a 32-bit process on 64-bit Windows read the
            // native key rather than the redirected one.
            if (Environment.Is64BitOperatingSystem)
            {
                baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            }
            else
            {
                baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            }

            var key = baseKey.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion");
            // Throws if the key or the value is missing.
            return key.GetValue("ProductId").ToString();
        }

        /// <summary>
        /// Serial number of the physical drive holding the system directory
        /// </summary>
        /// <returns>Returns a string containing the SystemDriveSerial of the system.</returns>
        public static string DiskSerial()
        {
            // For example "C:\Windows\system32" becomes "C:", the form Win32_LogicalDisk.DeviceID
            // takes.
            var systemRoot = Path.GetPathRoot(Environment.SystemDirectory).TrimEnd('\\');
            var dphQuery = "ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + systemRoot + "'} WHERE ResultClass=Win32_DiskPartition";
            using (ManagementObjectSearcher dphSearch = new ManagementObjectSearcher(dphQuery))
            {
                foreach (ManagementObject dph in dphSearch.Get())
                {
                    var diskQuery = "ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + dph["DeviceID"] + "'} WHERE ResultClass=Win32_DiskDrive";
                    using (ManagementObjectSearcher diskSearch = new ManagementObjectSearcher(diskQuery))
                    {
                        foreach (ManagementObject disk in diskSearch.Get())
                        {
                            try
                            {
                                // Returns the first drive behind any partition of the system
                                // volume; a missing serial throws and moves on to the next.
                                return disk["SerialNumber"].ToString();
                            }
                            catch { continue; }
                        }
                    }
                }
            }

            // Used when no partition or drive gives a serial, giving the first drive reported by
            // WMI instead.
            return DiskId();
        }

        /// <summary>
        /// Returns the serial number of the hard drive. (may be whitespace)
        /// </summary>
        /// <returns>Returns an strings containing the hard disk Serial.</returns>
        public static string DiskId()
        {
            return Identifier("Win32_DiskDrive", "SerialNumber");
        }

        /// <summary>
        /// CPU ID
        /// </summary>
        public static string CpuId()
        {
            return Identifier("Win32_Processor", "ProcessorId");
        }

        /// <summary>
        /// Main Board Serial Number
        /// </summary>
        public static string BaseId()
        {
            return Identifier("Win32_BaseBoard", "SerialNumber");
        }

        /// <summary>
        /// BIOS Serial Number
        /// </summary>
        public static string BiosId()
        {
            return Identifier("Win32_BIOS", "SerialNumber");
        }

        public static string GraphicName()
        {
            return Identifier("Win32_VideoController", "Name");
        }

        /// <summary>
        /// MAC address of the first IP-enabled network adapter
        /// </summary>
        public static string MacId()
        {
            // Returns "" when no adapter is IP-enabled; upper-casing keeps the device id stable if
            // WMI changes letter case.
            return Identifier("Win32_NetworkAdapterConfiguration", "MACAddress", "IPEnabled").ToUpper();
        }

        /// <summary>
        /// Return a hardware identifier
        /// </summary>
        private static string Identifier(string wmiClass, string wmiProperty, string wmiMustBeTrue = null)
        {
            var result = "";
            var mc = new ManagementClass(wmiClass);
            foreach (var o in mc.GetInstances())
            {
                // The filter property is compared to its string form, so only a boolean true
                // passes.
                if (String.IsNullOrEmpty(wmiMustBeTrue) || o[wmiMustBeTrue].ToString() == "True")
                {
                    //Only get the first one
                    try
                    {
                        // A null property value throws here and the instance is skipped; the first
                        // readable value wins, or "" if none.
                        result = o[wmiProperty].ToString();
                        break;
                    }
                    catch { continue;}
                }
            }

            return result;
        }
    }
}
