using System;
using Keysight.Ccl.Api.SystemManagement;

namespace Keysight.Ccl.Api.Lxi
{
    /// <summary>internal class that populates public data we share with the html pages.</summary>
    internal class HomePageData : IHomePageData
    {
        /// <summary>
        /// Read once at construction, so the address, DNS and host values shown here do not follow
        /// later network changes.
        /// </summary>
        private NetworkConfiguration networkConfig;

        internal HomePageData()
        {
            networkConfig = new NetworkConfiguration();
            int retryCount = 3;
            // Up to 4 attempts with 200 ms gaps, about 600 ms in the worst case; if all fail the
            // page shows whatever Retrieve left.
            bool retrieved;
            while (!(retrieved = networkConfig.Retrieve()) && retryCount > 0)
            {
                System.Threading.Thread.Sleep(200);
                retryCount--;
            }
            // The warning is logged only when the last attempt failed too.
            if (!retrieved)
            {
                EventLogHelper.WriteEntry("HomePageData unable to retrieve network settings.",  System.Diagnostics.EventLogEntryType.Warning, EventId.Mdns);
            }

            // Subscribed for the object's lifetime and never removed, so the data manager keeps
            // this instance alive.
            LxiDataManager.Instance.DataChanged += DataChangedHandler;
        }

        /// <summary>
        /// The user assigned instrument name.
        /// </summary>
        public string InstrumentName
        {
            // The instrument name is read from ModelName, the same source as ModelNumber.
            get { return LxiDataManager.Instance.ModelName; }
        }

        /// <summary>Is front panel LAN status indicator turned on?</summary>
        public bool IsFrontPanelIndicatorEnabled
        {
            get { return LxiDataManager.Instance.Identify; }
        }

        /// <summary>Is this an LXI Certified instrument? True or False</summary>
        public bool IsLxi
        {
            get { return LxiDataManager.Instance.IsLxiCompliant; }
        }

        /// <summary>Indicates the manufacturer of the product.</summary>
        public string Manufacturer
        {
            get { return LxiDataManager.Instance.Manufacturer; }
        }

        /// <summary>Indicates the manufacturer's model nubmer or name for this product.</summary>
        public string ModelNumber
        {
            get { return LxiDataManager.Instance.ModelName; }
        }

        /// <summary>Indicates the manufacturer's serial number or other unique identifier for this product.</summary>
        public string SerialNumber
        {
            get { return LxiDataManager.Instance.SerialNumber; }
        }

        /// <summary>Indicates the revision of the manufacturer's firmware for this product.</summary>
        public string FirmwareRevision
        {
            get { return LxiDataManager.Instance.FirmwareRevision; }
        }

        /// <summary>
        /// User-assigned description of the instrument.  Used as mDNS LAN service name.
        /// </summary>
        /// <remarks><para>
        /// LXI V1.3 and higher.
        /// </para></remarks>
        public string Description
        {
            // Shows the resolved service name, which can carry conflict decoration, not the raw
            // user description.
            get { return LxiDataManager.Instance.ServiceNameMdnsResolved; }
        }

        /// <summary>
        /// A valid VISA connection string using VXI-11.
        /// </summary>
        public string Vxi112ConnectString
        {
            get
            {
                return WebSiteData.Vxi112ConnectString(networkConfig);
            }
        }

        /// <summary>
        /// A valid VISA connection string using VXI-11 with multiple interrupt handling.
        /// </summary>
        public string Vxi113ConnectString
        {
            get
            {
                return WebSiteData.Vxi113ConnectString(networkConfig);
            }
        }

        /// <summary>
        /// A valid VISA connection string for raw VXI-11.
        /// </summary>
        public string SocketConnectString
        {
            get
            {
                return WebSiteData.SocketConnectString(networkConfig);
            }
        }

        /// <summary>
        /// A valid VISA connection string for HiSlip.
        /// </summary>
        public string HislipConnectString
        {
            get
            {
                return WebSiteData.HislipConnectString(networkConfig);
            }
        }

        /// <summary>
        /// Where present, a valid VISA connection string for USBTMC.
        /// </summary>
        public string UsbConnectString
        {
            get
            {
                return WebSiteData.UsbConnectString;
            }
        }

        /// <summary>
        /// Where present, a valid VISA connection string for GPIB.
        /// </summary>
        public string GpibConnectString
        {
            get
            {
                return WebSiteData.GpibConnectString;
            }
        }
        
        /// <summary>
        /// Host Name retrieved from DNS if configured.
        /// </summary>
        public string DnsHostName
        {
            get { return WebSiteData.GetDnsHostnameWithReverseLookup(networkConfig.IPAddress, networkConfig.DnsServer1, networkConfig.DnsServer2); }
        }

        /// <summary>
        /// NetBIOS name based on Host Name.
        /// </summary>
        public string NetBiosName
        {
            get { return networkConfig.HostName; }
        }

        /// <summary>
        /// mDNS Host name.
        /// </summary>
        public string MdnsHostName
        {
            get
            {
                if (LxiDataManager.Instance.LxiVersionNumber < 1.3)
                    return string.Empty;
                else if (LxiDataManager.Instance.MdnsEnabled)
                    return LxiDataManager.Instance.HostNameMdnsResolved + ".local";
                else
                    return "mDNS Disabled";
            }
        }

        /// <summary>
        /// IPv4 Address
        /// </summary>
        public string IPAddress
        {
            get { return networkConfig.IPAddress; }
        }

        /// <summary>
        /// IPv6 global and link-local addresses, each in brackets.
        /// </summary>
        public string Ipv6Addresses
        {
            get
            {
                string ipv6Addresses = string.Empty;
                string ipAddr = networkConfig.Ipv6GlobalAddress;
                if (!string.IsNullOrEmpty(ipAddr))
                {
                    ipv6Addresses = string.Format("[{0}]", ipAddr);
                }

                ipAddr = networkConfig.Ipv6LocalAddress;
                if (!string.IsNullOrEmpty(ipAddr))
                {
                    // The zone index after % is dropped, for example "fe80::1%4" becomes
                    // "fe80::1".
                    if (ipAddr.Contains("%"))
                    {
                        // Don't show the % part of the address
                        ipAddr = ipAddr.Substring(0, ipAddr.IndexOf('%'));
                    }

                    if (!string.IsNullOrEmpty(ipv6Addresses))
                    {
                        // Global address first, then link-local, for example
                        // "[2001:db8::5],[fe80::1]".
                        ipv6Addresses = string.Format("{0},[{1}]", ipv6Addresses, ipAddr);
                    }
                    else
                    {
                        ipv6Addresses = string.Format("[{0}]", ipAddr);
                    }
                }

                return ipv6Addresses;
            }
        }

        /// <summary>
        /// Indicates which services have been enabled on IPv6. 
        /// </summary>
        public string Ipv6Enabled
        {
            get
            {
                string ipv6EnabledServices = string.Empty;
                // Lists services only when some IPv6 address exists, for example "HiSLIP, Socket"
                // when both bits are set.
                if (!string.IsNullOrEmpty(Ipv6Addresses))
                {
                    if ((LxiDataManager.Instance.MdnsServiceTypes & MdnsServiceTypes.HISlip) != 0)
                    {
                        ipv6EnabledServices = "HiSLIP";
                    }
                    if ((LxiDataManager.Instance.MdnsServiceTypes & MdnsServiceTypes.ScpiRaw) != 0)
                    {
                        if (!string.IsNullOrEmpty(ipv6EnabledServices))
                        {
                            ipv6EnabledServices += ", Socket";
                        }
                        else
                        {
                            ipv6EnabledServices = "Socket";
                        }
                    }
                }
                return ipv6EnabledServices;
            }
        }

        /// <summary>
        /// The port number of the SCPI Raw socket connection.
        /// </summary>
        public string ScpiSocketPort
        {
            get
            {
                return LxiDataManager.Instance.ScpiSocketPort.ToString();
            }
        }

        /// <summary>
        /// The port number of the SCPI Telnet connection.
        /// </summary>
        public string ScpiTelnetPort
        {
            get
            {
                return LxiDataManager.Instance.ScpiTelnetPort.ToString();
            }
        }

        /// <summary>
        /// The port number of the HiSlip connection.
        /// </summary>
        public string HislipPort
        {
            get
            {
                return LxiDataManager.Instance.HislipPort.ToString();
            }
        }

        /// <summary>
        /// MAC Address
        /// </summary>
        public string MacAddress
        {
            get { return WebSiteData.ConvertMacAddress(networkConfig.MacAddress); }
        }

        /// <summary>True if the platform supports AutoMdix.</summary>
        public bool SupportsAutoMdix
        {
            get { return LxiDataManager.Instance.SupportsAutoMdix; }
        }

        /// <summary>
        /// True if LXI Class is shown in the footer of each web page.
        /// </summary>
        public bool IsLxiClassVisible
        {
            // The class footer appears only for LXI 1.3 and below.
            get { return (LxiDataManager.Instance.LxiVersionNumber <= 1.3); }
        }

        /// <summary>
        /// LXI Class of this product.
        /// </summary>
        public string LxiClass
        {
            get { return LxiDataManager.Instance.LxiClass; }
        }

        /// <summary>
        /// UX team only shows precision timing clock (PTCH) values
        /// for Class B instruments so make it simple for the HTML
        /// page.
        /// </summary>
        public bool IsLxiClassB
        {
            get { return LxiClass.Equals("B", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Precision time clock in elapsed seconds format. Not implemented; always empty.
        /// </summary>
        public string PrecisionTimeClockInElapsedSecondsFormat
        {
            get { return string.Empty; }
        }

        /// <summary>True if LXI Extensions should be visible.</summary>
        public bool IsLxiExtensionsVisible
        {
            get { return LxiDataManager.Instance.WebpageCclVersionNumber >= 3.7; }
        }

        /// <summary>Space separated list of LXI extensions implemented by the instrument.</summary>
        public string LxiExtensions
        {
            get { return LxiDataManager.Instance.LxiExtensions; }
        }

        /// <summary>LXI version supported by this instrument.</summary>
        public string LxiVersion
        {
            get { return LxiDataManager.Instance.LxiVersion; }
        }

        /// <summary>True if CCL's PTPv2 support is enabled.</summary>
        /// <remarks><para>Not yet supported.</para></remarks>
        public bool IsPrecisionTimeV2Enabled
        {
            get { return false; }
        }

        /// <summary>
        /// Set on each quick status change; readers may clear it to show they have taken the
        /// message.
        /// </summary>
        public bool IsQuickStatusUpdated { get; set; }
        public LxiQuickStatusSeverity QuickStatusSeverity { get; private set; }
        public string QuickStatusMessage { get; private set; }

        /// <summary>Called when any of the data changes.</summary>
        private void DataChangedHandler(object sender, DataChangedEventArgs e)
        {
            switch (e.DataId)
            {
                case LxiDataId.QuickStatusMessage:
                    // Message and severity are set one after the other without a lock, so a reader
                    // on another thread may see a new message paired with the old severity.
                    QuickStatusMessage = LxiDataManager.Instance.QuickStatusMessage;
                    QuickStatusSeverity = LxiDataManager.Instance.QuickStatusSeverity;
                    IsQuickStatusUpdated = true;
                    break;

                default:
                    break;

            }

        }
    }
}
