/*
 * Maps Plug and Play device IDs to COM port names by reading the PortName value under the device's
 * key in HKLM\SYSTEM\CurrentControlSet\Enum. GetPortNameByExtractID first cuts an ID out of a
 * longer string by regex and turns each '#' into a backslash. GetPortNames asks WMI for the PnP
 * entities of one device class and resolves each one through GetPortNameByID. Each method logs
 * failures and returns null.
 */
using System;
using System.Management;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace Utility
{
    public class ComPortHelper
    {
        /// <summary>
        /// The pattern matches word characters followed by three '#'-terminated segments. For
        /// "USB#VID_1234&amp;PID_5678#ABC#{x}", id is "USB#VID_1234&amp;PID_5678#ABC#", which the
        /// Replace call turns into "USB\VID_1234&amp;PID_5678\ABC\".
        /// </summary>
        static string DefaultPattern = @"(?<id>\w*\#.*\#.*\#)";
        public static string GetPortNameByExtractID(string pnpID)
        {
            try
            {
                Match m = Regex.Match(pnpID, DefaultPattern);
                if (!m.Success) return null;
                else
                {
                    string strId = m.Groups["id"].Value;
                    strId = strId.Replace('#', '\\');
                    PrintLog.Log("PnP ID = {0}", strId);
                    return GetPortNameByID(strId);
                }
            }
            catch (Exception ex)
            {
                PrintLog.Log("Exception: {0}", ex.Message);
            }

            return null;
        }

        public static string GetPortNameByID(string pnpID)
        {
            try
            {
                string keyName = @"SYSTEM\CurrentControlSet\Enum\" + pnpID + @"\Device Parameters";

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName, false))
                {
                    // A missing key or missing PortName value throws inside the try, so the method
                    // logs the error and returns null.
                    return key.GetValue("PortName").ToString();
                }
            }
            catch (Exception ex)
            {
                PrintLog.Log("Exception: {0}", ex.Message);
            }

            return null;
        }

        public static string[] GetPortNames()
        {
            try
            {
                // Selects only entities whose ClassGuid equals the GUID in the query.
                using (ManagementObjectSearcher ManObjReturn = new ManagementObjectSearcher(
                    "root\\CIMV2",
                    @"SELECT * FROM Win32_PnPEntity WHERE ClassGuid = ""{4d36e978-e325-11ce-bfc1-08002be10318}"""
                    ))
                using (ManagementObjectCollection ManObjCollection = ManObjReturn.Get())
                {
                    // The array is sized for every entity, but iPortCount counts down only on
                    // successful lookups. Slot Length minus iPortCount therefore fills from index
                    // 0 upward. For example, three entities where the second has no port give
                    // ["COM3", "COM5", null].
                    int iPortCount = ManObjCollection.Count;
                    string[] strPortNames = new string[iPortCount];

                    foreach (var queryObj in ManObjCollection)
                    {
                        string strPortName = GetPortNameByID(queryObj["PNPDeviceID"].ToString());
                        if (!string.IsNullOrEmpty(strPortName))
                        {
                            strPortNames[strPortNames.Length - iPortCount] = strPortName;
                            iPortCount--;
                        }
                    }

                    return strPortNames;
                }
            }
            catch (ManagementException ex)
            {
                PrintLog.Log("An error occurred while querying for WMI data: {0}", ex.Message);
            }
            catch (Exception ex)
            {
                PrintLog.Log("Exception: {0}", ex.Message);
            }

            return null;
        }
    }
}
