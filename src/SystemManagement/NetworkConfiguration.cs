using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Keysight.Ccl.Api.SystemManagement
{
    /// <summary>
    /// Operating state of the LAN adapter.
    /// </summary>
    internal enum InterfaceOperatingStatus
    {
        NonOperational,
        Operational
    }

    /// <summary>
    /// Settings of the host's LAN adapter, read anew by each Retrieve. The adapter is the first
    /// interface that is not loopback, preferring one that is up with an IPv4 address.
    /// </summary>
    internal class NetworkConfiguration
    {
        /// <summary>
        /// This is the cleared value of IPAddress and Subnet, and also Subnet's value when the
        /// adapter reports no mask; the other strings clear to empty.
        /// </summary>
        private const string NoAddress = "0.0.0.0";

        internal NetworkConfiguration()
        {
            // Calling Clear here makes the properties readable before any Retrieve, with the same
            // defaults that a failed Retrieve leaves.
            Clear();
        }

        internal string IPAddress { get; private set; }
        internal string Subnet { get; private set; }
        internal string Gateway { get; private set; }
        internal string DnsServer1 { get; private set; }
        internal string DnsServer2 { get; private set; }
        internal string HostName { get; private set; }
        internal string DomainName { get; private set; }
        internal string MacAddress { get; private set; }
        internal bool Dhcp { get; private set; }
        internal bool AutoDns { get; private set; }
        internal bool AutoIpEnabled { get; private set; }
        internal string Ipv6GlobalAddress { get; private set; }
        internal string Ipv6LocalAddress { get; private set; }
        internal string Ipv6Gateway { get; private set; }
        internal int Ipv6GlobalPrefixLength { get; private set; }
        internal InterfaceOperatingStatus InterfaceOperatingStatus { get; private set; }

        /// <summary>
        /// Reads the adapter's settings now; false when the host has no LAN adapter.
        /// </summary>
        internal bool Retrieve()
        {
            // Resetting first keeps a second call from mixing the old adapter's values with the
            // new one's, such as a DNS server that has since gone away.
            Clear();
            NetworkInterface[] candidates = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback).ToArray();
            NetworkInterface nic = candidates.FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up
                && n.GetIPProperties().UnicastAddresses.Any(u => u.Address.AddressFamily == AddressFamily.InterNetwork))
                ?? candidates.FirstOrDefault();
            if (nic == null)
            {
                return false;
            }

            IPInterfaceProperties properties = nic.GetIPProperties();
            // The host name comes from Dns, not from the adapter, so it is the same whichever
            // adapter was chosen.
            HostName = Dns.GetHostName();
            DomainName = properties.DnsSuffix ?? string.Empty;
            // PhysicalAddress.ToString gives hex digits with no separators, e.g. 001122AABBCC.
            MacAddress = nic.GetPhysicalAddress().ToString();
            InterfaceOperatingStatus = nic.OperationalStatus == OperationalStatus.Up
                ? InterfaceOperatingStatus.Operational : InterfaceOperatingStatus.NonOperational;

            UnicastIPAddressInformation ipv4 = properties.UnicastAddresses
                .FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
            if (ipv4 != null)
            {
                IPAddress = ipv4.Address.ToString();
                Subnet = ipv4.IPv4Mask != null ? ipv4.IPv4Mask.ToString() : NoAddress;
            }

            GatewayIPAddressInformation gateway = properties.GatewayAddresses
                .FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
            Gateway = gateway != null ? gateway.Address.ToString() : string.Empty;

            string[] dnsServers = properties.DnsAddresses
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).ToArray();
            // Only IPv4 servers count. A third server is dropped, and a single server leaves
            // DnsServer2 empty.
            DnsServer1 = dnsServers.Length > 0 ? dnsServers[0] : string.Empty;
            DnsServer2 = dnsServers.Length > 1 ? dnsServers[1] : string.Empty;

            // If the runtime throws either exception below, Dhcp and AutoIpEnabled keep their
            // false values from Clear.
            try
            {
                IPv4InterfaceProperties ipv4Properties = properties.GetIPv4Properties();
                Dhcp = ipv4Properties.IsDhcpEnabled;
                AutoIpEnabled = ipv4Properties.IsAutomaticPrivateAddressingEnabled;
            }
            catch (NotImplementedException)
            {
            }
            catch (NetworkInformationException)
            {
            }
            // AutoDns has no source of its own; it follows Dhcp, so it is also false when the DHCP
            // flag could not be read.
            AutoDns = Dhcp;

            foreach (UnicastIPAddressInformation address in properties.UnicastAddresses
                .Where(u => u.Address.AddressFamily == AddressFamily.InterNetworkV6))
            {
                // Only the first link-local address and the first non-loopback global address are
                // kept; the Length checks skip later ones of each kind.
                if (address.Address.IsIPv6LinkLocal)
                {
                    if (Ipv6LocalAddress.Length == 0)
                    {
                        Ipv6LocalAddress = address.Address.ToString();
                    }
                }
                else if (Ipv6GlobalAddress.Length == 0 && !System.Net.IPAddress.IsLoopback(address.Address))
                {
                    Ipv6GlobalAddress = address.Address.ToString();
                    // The prefix length is read only for the chosen global address, so it stays 0
                    // when there is no global address.
                    Ipv6GlobalPrefixLength = ReadIpv6PrefixLength(address);
                }
            }
            // The gateway is looked up by the adapter's Name, which is compared with the device
            // column of the Linux route table.
            Ipv6Gateway = ReadIpv6Gateway(nic.Name);
            return true;
        }

        private void Clear()
        {
            IPAddress = NoAddress;
            Subnet = NoAddress;
            Gateway = string.Empty;
            DnsServer1 = string.Empty;
            DnsServer2 = string.Empty;
            HostName = string.Empty;
            DomainName = string.Empty;
            MacAddress = string.Empty;
            Dhcp = false;
            AutoDns = false;
            AutoIpEnabled = false;
            Ipv6GlobalAddress = string.Empty;
            Ipv6LocalAddress = string.Empty;
            Ipv6Gateway = string.Empty;
            Ipv6GlobalPrefixLength = 0;
            InterfaceOperatingStatus = InterfaceOperatingStatus.NonOperational;
        }

        /// <summary>
        /// Mono does not implement PrefixLength; on Linux the length is the third column of
        /// /proc/net/if_inet6, in hex, on the address's line.
        /// </summary>
        private static int ReadIpv6PrefixLength(UnicastIPAddressInformation address)
        {
            try
            {
                return address.PrefixLength;
            }
            catch (NotImplementedException)
            {
            }

            // This builds the 32-digit lowercase hex form used in the first column of
            // /proc/net/if_inet6; for example, fe80::1 becomes fe80, then 27 zeros, then 1.
            string hexAddress = string.Concat(address.Address.GetAddressBytes().Select(b => b.ToString("x2")));
            foreach (string[] fields in ReadProcTable("/proc/net/if_inet6"))
            {
                // Requiring six fields skips short lines. The third field is the prefix length in
                // hex, so 40 gives 64.
                if (fields.Length >= 6 && fields[0] == hexAddress)
                {
                    return int.Parse(fields[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                }
            }
            // The result is 0 when the file is missing or the address is not listed.
            return 0;
        }

        /// <summary>
        /// Mono's GatewayAddresses holds IPv4 only; on Linux the IPv6 default route of the adapter
        /// is the line of /proc/net/ipv6_route with destination ::/0 and a next hop.
        /// </summary>
        private static string ReadIpv6Gateway(string interfaceName)
        {
            // Thirty-two zeros is the all-zero IPv6 address as /proc writes it, used both for the
            // default-route destination and for an empty next hop.
            string anyAddress = new string('0', 32);
            foreach (string[] fields in ReadProcTable("/proc/net/ipv6_route"))
            {
                // Field 0 is the destination, 1 its prefix length in hex (00 for ::/0), 4 the next
                // hop and 9 the device. A zero next hop means a route with no gateway, so it is
                // skipped.
                if (fields.Length >= 10 && fields[0] == anyAddress && fields[1] == "00"
                    && fields[4] != anyAddress && fields[9] == interfaceName)
                {
                    byte[] nextHop = new byte[16];
                    for (int i = 0; i < 16; i++)
                    {
                        // Each pair of hex digits becomes one byte of the 16-byte address.
                        nextHop[i] = byte.Parse(fields[4].Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    }
                    return new System.Net.IPAddress(nextHop).ToString();
                }
            }
            // The result is empty when no such route exists or the file is missing.
            return string.Empty;
        }

        private static string[][] ReadProcTable(string path)
        {
            // On a host without this file, the table is empty, so both callers fall through to
            // their defaults.
            if (!File.Exists(path))
            {
                return new string[0][];
            }
            // Splitting on runs of spaces and tabs turns each line into its columns, whatever
            // padding separates them.
            return File.ReadAllLines(path)
                .Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)).ToArray();
        }
    }
}
