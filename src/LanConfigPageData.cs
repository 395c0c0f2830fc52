using System.Threading;
using System.ComponentModel;
using Keysight.Ccl.Api.SystemManagement;

namespace Keysight.Ccl.Api.Lxi
{
    /// <summary>internal class that populates public data we share with the html pages.</summary>
    internal class LanConfigPageData : ILanConfigPageData
    {
        private NetworkConfiguration networkConfig;

        internal LanConfigPageData()
        {
            networkConfig = new NetworkConfiguration();
            int retryCount = 3;
            // The same 4-attempt retry as the home page; the page values come from whatever
            // Retrieve last produced.
            bool retrieved;
            while (!(retrieved = networkConfig.Retrieve()) && retryCount > 0)
            {
                Thread.Sleep(200);
                retryCount--;
            }
            // The warning is logged only when the last attempt failed too.
            if (!retrieved)
            {
                EventLogHelper.WriteEntry("LanConfigPageData unable to retrieve network settings.", System.Diagnostics.EventLogEntryType.Warning, EventId.Mdns);
            }

            // Everything is captured at construction, so the page shows values from that moment.
            InitializeProperties(networkConfig);
        }


        /// <summary>
        /// True if the IP Address is automatically assigned (DHCP or Auto-IP), false if manually assigned.
        /// </summary>
        public bool IPAddressConfiguration { get; set; }

        /// <summary>
        /// True if the DNS Server Address is automatically assigned (DHCP), false if manually assigned.
        /// </summary>
        public bool DnsServerAddressConfiguration { get; set; }

        /// <summary>
        /// True if mDNS is enabled.
        /// </summary>
        public bool MdnsEnabled { get; set; }

        /// <summary>
        /// HiSlip port number.
        /// </summary>
        public int HislipPort { get; set; }

        /// <summary>
        /// IP Address in dotted decimal notation.
        /// </summary>
        public string IPAddress { get; set; }
        /// <summary>
        /// Subnet Mask in dotted decimal notation.
        /// </summary>
        public string SubnetMask { get; set; }
        /// <summary>
        /// Gateway in dotted decimal notation.
        /// </summary>
        public string Gateway { get; set; }
        /// <summary>
        /// DNS Server 1 in dotted decimal notation.
        /// </summary>
        public string DnsServer1 { get; set; }
        /// <summary>
        /// DNS Server 2 in dotted decimal notation.
        /// </summary>
        public string DnsServer2 { get; set; }
        /// <summary>
        /// Host Name.
        /// </summary>
        public string HostName { get; set; }
        /// <summary>
        /// Domain reflects the DNS domain suffix used, not the NetBIOS Domain name.
        /// </summary>
        /// <remarks><para>
        /// Note this value is read-only. Setting this value has no effect.
        /// </para></remarks>
        public string Domain { get; private set; }

        /// <summary>
        /// True if the device is an instrument and not a utility.
        /// </summary>
        public bool IsInstrument { get; private set; }

        /// <summary>
        /// User-assigned description of the instrument.  Used as mDNS LAN service name.
        /// </summary>
        /// <remarks><para>
        /// LXI V1.3 and higher.
        /// </para></remarks>
        public string Description { get; set; }

        /// <summary>
        /// The static IP address we will revert to if DHCP or autoIP fails to get a lease.
        /// </summary>
        /// <remarks><para>
        /// Read-only.
        /// </para></remarks>
        public string StaticIpAddress { get; private set; }

        /// <summary>
        /// The gateway we will revert to if DHCP or autoIP fails to get a lease.
        /// </summary>
        /// <remarks><para>
        /// Read-only.
        /// </para></remarks>
        public string StaticGateway { get; private set; }

        /// <summary>
        /// The subnetMask we will revert to if DHCP or autoIP fails to get a lease.
        /// </summary>
        /// <remarks><para>
        /// Read-only.
        /// </para></remarks>
        public string StaticSubnetMask { get; private set; }

        private string staticDnsServer1;
        /// <summary>
        /// The dnsServer1 we will revert to if DHCP or autoIP fails to get a lease.
        /// </summary>
        /// <remarks><para>
        /// Read-only.
        /// </para></remarks>
        public string StaticDnsServer1
        {
            get { return staticDnsServer1; }
            private set { staticDnsServer1 = value; }
        }

        private string staticDnsServer2;
        /// <summary>
        /// The dnsServer2 we will revert to if DHCP or autoIP fails to get a lease.
        /// </summary>
        /// <remarks><para>
        /// Read-only.
        /// </para></remarks>
        public string StaticDnsServer2
        {
            get { return staticDnsServer2; }
            private set { staticDnsServer2 = value; }
        }
        
        private void InitializeProperties(NetworkConfiguration config)
        {
            Description = LxiDataManager.Instance.Description;
            DnsServer1 = config.DnsServer1;
            DnsServer2 = config.DnsServer2;
            DnsServerAddressConfiguration = config.AutoDns;
            Domain = config.DomainName;
            Gateway = config.Gateway;
            HislipPort = LxiDataManager.Instance.HislipPort;
            HostName = config.HostName;
            IPAddress = config.IPAddress;
            // The Dhcp flag is used for "automatically assigned", which covers Auto-IP too,
            // according to the property's summary.
            IPAddressConfiguration = config.Dhcp;
            MdnsEnabled = LxiDataManager.Instance.MdnsEnabled;
            SubnetMask = config.Subnet;
            IsInstrument = LxiDataManager.Instance.IsInstrument;
            
            // The static fields stay empty unless the data manager saves static settings.
            StaticIpAddress = string.Empty;
            StaticGateway = string.Empty;
            StaticSubnetMask = string.Empty;
            StaticDnsServer1 = string.Empty;
            StaticDnsServer2 = string.Empty;

            if (LxiDataManager.Instance.SaveStaticIpProperties == true)
            {
                // Refreshes the stored data first so the values shown are the current ones, not an
                // older cached copy.
                LxiStoredData.Refresh();
                StaticIpAddress = LxiStoredData.StaticIPAddress;
                StaticSubnetMask = LxiStoredData.StaticSubnetMask;
                StaticGateway = LxiStoredData.StaticGateway;
                StaticDnsServer1 = LxiStoredData.StaticDnsServer1;
                StaticDnsServer2 = LxiStoredData.StaticDnsServer2;
            }
        }
    }
}
