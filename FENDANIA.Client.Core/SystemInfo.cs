/*
 * Reports platform facts through static read-only properties: the operating system's platform and
 * version as text, whether the platform is anything other than WinCE, and a hardware address read
 * from the network adapters. DeviceType and DeviceRelease always return null.
 */
using System.Net.NetworkInformation;

namespace FENDANIA.Client.Core
{
    using System;    
    using System.Linq;

    public static class SystemInfo
    {
        public static string OSType => Environment.OSVersion.Platform.ToString();

        public static string OSRelease => Environment.OSVersion.Version.ToString();

        public static string DeviceType => null;

        public static string DeviceRelease => null;

        /// <summary>
        /// Anything other than WinCE counts as a desktop.
        /// </summary>
        public static bool DesktopPC => Environment.OSVersion.Platform != PlatformID.WinCE;

        /// <summary>
        /// Returns the first nonempty address of a wireless or Ethernet adapter; if none matches it
        /// returns the last adapter examined, possibly empty.
        /// </summary>
        public static string MACAddress
        {
            get
            {
                // Starts empty, so with no adapters at all the property returns an empty string.
                var mac = "";
                foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Each byte becomes two uppercase hex digits joined by hyphens, so bytes 0x00
                    // 0x1A 0x2B give "00-1A-2B".
                    mac = string.Join("-", networkInterface.GetPhysicalAddress().GetAddressBytes().Select(z => z.ToString("X2"))
                        .ToArray());
                    // The emptiness check comes first, so a matching adapter with no address does
                    // not end the search.
                    if (!string.IsNullOrEmpty(mac) &&
                        (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                         networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                         networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet3Megabit ||
                         networkInterface.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx ||
                         networkInterface.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT ||
                         networkInterface.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet))
                        break;
                }

                return mac;
            }
        }
    }
}
