using System;
using System.Collections.Generic;
using CFLib;
using static CFLib.REG;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RQLib;
using System.Management;
using Path = System.IO.Path;

namespace IxviRio
{
    public class DORRIVIK
    {
        public static bool CheckLicense(string appName, out bool retry)
        {
            // URL of Google Sheet script
            const string url = "https://script.google.com/macros/s/YOUR_SCRIPT_DEPLOYMENT_ID/exec";
            // request json
            var jObj = new JObject()
                {
                    {"app_name",appName },
                    {"computer_name",System.Environment.MachineName },
                    {"disk_id",HW.DiskSerial() },
                    {"cpu_id",HW.CpuId() },
                    {"board_id",HW.BaseId() },
                    {"bios_id",HW.BiosId() },
                    {"mac",HW.MacId() },
                };

            // post parameters
            var data = new Dictionary<string, object>() { { "json", JsonConvert.SerializeObject(jObj) } };
            
            // proxy
            var prx = Settings.UseProxy
                          ? new System.Net.WebProxy(Settings.ProxyAddress, Settings.ProxyPort)
                          {
                              Credentials = new System.Net.NetworkCredential(Settings.CredentialUsername,
                                                                             Settings.CredentialPassword)
                          }
                          : new System.Net.WebProxy();

            // make post
            string response = null;
            System.Net.HttpStatusCode statusCode = default;
            string error = null;
            if (
                !REST.PostRequest(url, ref response, ref statusCode, ref error, data, CONTENT_TYPES.APPLICATION_JSON, null, null,
                                  prx))
            {
                retry = true;
                return false;
            }

            // get response json
            var respObj = JObject.Parse(response);
            retry = ((bool?)respObj.SelectToken("retry", false)) ?? false;

            return ((bool?)respObj.SelectToken("success", false)) ?? false;
        }
    }

    public static class HW
    {
        /// <summary>
        /// Get disk serial number
        /// </summary>
        public static string DiskSerial()
        {
            try
            {
                var drive = Path.GetPathRoot(Environment.SystemDirectory).TrimEnd('\\');
                using (var ldm = new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{drive}'}} WHERE ResultClass=Win32_DiskPartition"))
                    foreach (var partition in ldm.Get())
                        using (var ddm = new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} WHERE ResultClass=Win32_DiskDrive"))
                            foreach (var mo in ddm.Get())
                                try
                                {
                                    return mo["SerialNumber"].ToString();
                                }
                                catch
                                {
                                    continue;
                                }
            }
            catch
            {
                // if anything goes wrong
            }

            // old method, just find the first one drive
            return DiskId();
        }

        /// <summary>
        /// Get HDD Serial
        /// </summary>
        public static string DiskId() => Identifier("Win32_DiskDrive", "SerialNumber");

        public static string CpuId() => Identifier("Win32_Processor", "ProcessorId");

        public static string BaseId() => Identifier("Win32_BaseBoard", "SerialNumber");

        public static string BiosId() => Identifier("Win32_BIOS", "SerialNumber");

        public static string GraphicName() => Identifier("Win32_VideoController", "Name");

        public static string MacId() => Identifier("Win32_NetworkAdapterConfiguration", "MACAddress", "IPEnabled").Replace(":", "").ToUpper();

        private static string Identifier(string wmiClass, string wmiProperty, string wmiMustBeTrue = null)
        {
            try
            {
                string result = "";
                ManagementClass mc = new ManagementClass(wmiClass);
                foreach (var mo in mc.GetInstances())
                {
                    if (string.IsNullOrEmpty(wmiMustBeTrue) || mo[wmiMustBeTrue].ToString() == "True")
                    {
                        //Read ony the first occurrence
                        try
                        {
                            result = mo[wmiProperty].ToString();
                            break;
                        }
                        catch
                        {
                            //if result = mo[wmiProperty].ToString() fails                            
                        }
                    }
                }
                return result;
            }
            catch
            {
                return "unknown_" + wmiProperty;
            }
        }
    }
}
