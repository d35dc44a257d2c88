/*
 * Resolves a host name through DNS and returns its first IPv4 address, falling back to the first
 * listed address of any family. An empty address list throws IndexOutOfRangeException at the
 * fallback lookup.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;

namespace ConnLib
{
    public partial class TelnetCtrl : Controller
    {
        public static IPAddress GetLocalAddress(string host)
        {
            IPHostEntry entry = Dns.GetHostEntry(host);
            IPAddress ipAddress = entry.AddressList[0];
            foreach (IPAddress ip in entry.AddressList)
            {
                if (AddressFamily.InterNetwork == ip.AddressFamily) //match "System.Net.Sockets.AddressFamily.InterNetwork" for IPv4.
                {
                    ipAddress = ip;
                    break;
                }
            }

            return ipAddress;
        }
    }
}
