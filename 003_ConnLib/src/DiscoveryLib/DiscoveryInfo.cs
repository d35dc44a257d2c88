using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DiscoveryLib
{
    /// <summary>
    /// A set of response data
    /// </summary>
    public class DiscoveryInfo
    {
        /// <summary>
        /// Edition of devices
        /// </summary>
        public string sProductID = string.Empty;

        /// <summary>
        /// Model name of device
        /// </summary>
        public string sProductName = string.Empty;

        /// <summary>
        /// MAC Address for device
        /// </summary>
        public byte[] cMAC = new byte[6];

        /// <summary>
        /// String type of MAC Address
        /// </summary>
        public string sMacAddr = string.Empty;

        /// <summary>
        /// IP Address of device
        /// </summary>
        public string sIpAddr = string.Empty;

        /// <summary>
        /// IP Network type of device
        /// </summary>
        public int iIpMode = 0;

        /// <summary>
        /// Subnet Mask of device
        /// </summary>
        public string sSubnet = string.Empty;

        /// <summary>
        /// Gateway IP Address of device
        /// </summary>
        public string sGateway = string.Empty;

        /// <summary>
        /// DNS Server IP Address
        /// </summary>
        public string sDNS = string.Empty;

        /// <summary>
        /// Serial number
        /// </summary>
        public string sSN = string.Empty;

        /// <summary>
        /// Firmware version
        /// </summary>
        public string sFirmwareVer = string.Empty;

        /// <summary>
        /// Hardware version
        /// </summary>
        public string sHardwareVer = string.Empty;

        /// <summary>
        /// Description for device
        /// </summary>
        public string sDescription = string.Empty;

        /// <summary>
        /// Web server listen port of device
        /// </summary>
        public int iWebPort = 0;

        /// <summary>
        /// Telnet listen port of device
        /// </summary>
        public int iTelnetPort = 0;

        /// <summary>
        /// Registered Vendor ID
        /// </summary>
        public string sVendorID = string.Empty;

        /// <summary>
        /// Protocol version
        /// </summary>
        public string sProtocolVer = string.Empty;

        /// <summary>
        /// All values are gathered through reflection, so any public field or readable property
        /// added later shows up in the output without any change here.
        /// </summary>
        public override string ToString()
        {
            var type = this.GetType();
            // This type declares no properties, so only its public fields are listed. Reflection
            // gives no guaranteed member order.
            var properties = type.GetProperties();
            var fields = type.GetFields();
            var target = this;

            Dictionary<string, object> propValue = new Dictionary<string, object>();
            // A property with the same name as a field would make Add throw ArgumentException.
            Array.ForEach(fields, field => propValue.Add(field.Name, field.GetValue(target)));
            Array.ForEach(properties, property =>
            {
                if (property.CanRead)
                {
                    propValue.Add(property.Name, property.GetValue(target, null));
                }
            });

            // Each member becomes "[name,value]", with entries joined by a comma and a newline. A
            // byte array prints as its type name, not its contents. For example, a web port of 80
            // gives "[iWebPort,80]".
            return string.Join("," + Environment.NewLine, propValue.Select(kv => "[" + kv.Key + "," + kv.Value + "]").ToArray());
        }

    }
}
