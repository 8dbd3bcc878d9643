using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using RastrNet.Core;

namespace App
{
    public static class NetworkIdentity
    {
        private sealed class NetworkAdapterInfo
        {
            public string MacAddress = "";

            public string Name = "";

            public string Description = "";

            public int Priority = 2;

            public bool IsVirtual;
        }

        // OUI виртуальных адаптеров: VMware, VirtualBox, Hyper-V, QEMU, Parallels.
        private static readonly string[] VirtualOuiPrefixes = new string[11]
        {
            "000569", "000C29", "001C14", "005056", "080027", "0A0027", "00155D", "00163E", "525400",
            "001C42", "000F4B"
        };

        // Описательные ключи VPN/tunnel-адаптеров.
        private static readonly string[] VirtualAdapterKeywords = new string[23]
        {
            "vmware", "virtualbox", "vbox", "hyper-v", "virtual", "vmnet", "vpn", "openvpn", "wireguard", "hamachi",
            "radmin", "cisco", "tap", "tun", "loopback", "isatap", "teredo", "wan miniport", "bluetooth", "wi-fi direct",
            "microsoft wi-fi direct", "microsoft kernel", "pseudo"
        };

        /// <summary>
        /// Returns the MAC of the preferred non-virtual adapter, else of any adapter, or an empty
        /// string when none qualify or enumeration throws.
        /// </summary>
        public static string GetNetworkId()
        {
            try
            {
                List<NetworkAdapterInfo> adapters = CollectAdapters();
                // Ordering by priority, then description and MAC with ordinal comparison, keeps
                // the pick stable whatever order the system lists adapters in.
                List<NetworkAdapterInfo> physical = adapters.Where((NetworkAdapterInfo candidate) => !candidate.IsVirtual).OrderBy((NetworkAdapterInfo candidate) => candidate.Priority)
                    .ThenBy((NetworkAdapterInfo candidate) => candidate.Description, StringComparer.Ordinal)
                    .ThenBy((NetworkAdapterInfo candidate) => candidate.MacAddress, StringComparer.Ordinal).ToList();
                if (physical.Count > 0)
                    return physical[0].MacAddress;

                // Only reached when every collected adapter looks virtual.
                List<NetworkAdapterInfo> all = adapters.OrderBy((NetworkAdapterInfo candidate) => candidate.Priority).ThenBy((NetworkAdapterInfo candidate) => candidate.Description,
                        StringComparer.Ordinal)
                    .ThenBy((NetworkAdapterInfo candidate) => candidate.MacAddress, StringComparer.Ordinal).ToList();
                return (all.Count > 0) ? all[0].MacAddress : "";
            }
            catch
            {
                return "";
            }
        }

        private static List<NetworkAdapterInfo> CollectAdapters()
        {
            List<NetworkAdapterInfo> adapters = new List<NetworkAdapterInfo>();
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    networkInterface.NetworkInterfaceType == NetworkInterfaceType.Tunnel ||
                    networkInterface.NetworkInterfaceType == NetworkInterfaceType.Unknown)
                    continue;

                string mac = networkInterface.GetPhysicalAddress()?.ToString() ?? "";
                // PhysicalAddress.ToString gives hex digits without separators; anything but 12
                // digits, and all-zero or broadcast addresses, are skipped.
                if (mac.Length != 12 || mac == "000000000000" || mac == "FFFFFFFFFFFF")
                    continue;

                if (IsMulticast(mac))
                    continue;
                NetworkAdapterInfo adapter = new NetworkAdapterInfo();
                adapter.MacAddress = mac;
                adapter.Name = networkInterface.Name ?? "";
                adapter.Description = networkInterface.Description ?? "";
                adapter.Priority = GetTypePriority(networkInterface.NetworkInterfaceType);
                adapter.IsVirtual = IsVirtualAdapter(mac, networkInterface.Name ?? "", networkInterface.Description ?? "");
                adapters.Add(adapter);
            }

            return adapters;
        }

        /// <summary>
        /// Lower sorts first: wired Ethernet 0, Wi-Fi 1, everything else 2.
        /// </summary>
        private static int GetTypePriority(NetworkInterfaceType type)
        {
            switch (type)
            {
                case NetworkInterfaceType.Ethernet:
                case NetworkInterfaceType.Ethernet3Megabit:
                case NetworkInterfaceType.FastEthernetT:
                case NetworkInterfaceType.FastEthernetFx:
                case NetworkInterfaceType.GigabitEthernet:
                    return 0;
                case NetworkInterfaceType.Wireless80211:
                    return 1;
                default:
                    return 2;
            }
        }

        /// <summary>
        /// The low bit of the first octet marks a group address; a first octet of 01 has it set.
        /// </summary>
        private static bool IsMulticast(string mac)
        {
            return (Convert.ToInt32(mac.Substring(0, 2), 16) & 1) != 0;
        }

        private static bool IsVirtualAdapter(string mac, string name, string description)
        {
            // The prefix list is uppercase, so the first six hex digits are uppercased before
            // lookup.
            string oui = mac.Substring(0, 6).ToUpperInvariant();
            if (VirtualOuiPrefixes.Contains(oui))
                return true;
            string text = (name + " " + description).ToLowerInvariant();
            // Keywords match as substrings of the lowercased name and description, so short ones
            // like "tap" or "tun" hit any name containing them.
            foreach (string keyword in VirtualAdapterKeywords)
            {
                if (text.Contains(keyword))
                    return true;
            }
            return false;
        }
    }
}
