using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Keysight.Ccl.Api.SystemManagement;
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;

namespace Keysight.Ccl.Api.Lxi
{
  /// <SUMMARY> 
  /// Provides access to data displayed on all web site pages. 
  /// </SUMMARY> 
  [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "WebSite", Justification = "Because we wanted it spelled this way.")]
  public class WebSiteData : IWebSiteData
  {
    #region Member Variables
    private static Uri s_homePageUrl = new Uri("http://www.keysight.com");
    private static IWebSiteData _webSiteDataSingleton = null;
    private readonly LxiDataManager _lxiDataManager;
    private static string _ipAddressCache;
    private static string _dnsHostNameCache;
    private static DateTime _lastXmlCreateTime;
    private static XElement _lastXmlRoot;

    internal const string LxiHiSLIP = "LXI HiSLIP";
    internal const string LxiIPv6 = "LXI IPv6";
    internal const string LxiVXI11 = "LXI VXI-11";
    internal const int DefaultHiSLipPort = 4880;
    #endregion // Member Variables

    #region Constructors/Destructors
    /// <SUMMARY> 
    /// Constructs an WebSiteData. This method is private to facilitate a Singleton pattern. 
    /// This class may be a singleton, so we don't want to create more than 1 copy. 
    /// </SUMMARY> 
    private WebSiteData()
    {
      _lxiDataManager = LxiDataManager.Instance;
      _lxiDataManager.DataChanged += DataChangedHandler;
      LanStatusManager.AddLanStatusNotifications(LanStatusChangeHandler);
    }
    #endregion // Constructors/Destructors

    #region Public Static Methods/Events
    /// <SUMMARY> 
    /// Gets a pointer to the WebSiteData singleton. 
    /// </SUMMARY> 
    /// <VALUE>A pointer to the WebSiteData singleton.</VALUE> 
    public static IWebSiteData Instance
    {
      get
      {
        // The check and assignment are not locked, so two threads reaching this first together can
        // each build an instance and both subscribe to the change events.
        return _webSiteDataSingleton ?? (_webSiteDataSingleton = new WebSiteData());
      }
    } 
    #endregion // Public Static Methods/Events

    #region Internal Properties

    /// <SUMMARY>
    /// Gets the connect string for the Usb interface. 
    /// </SUMMARY>
    internal static string UsbConnectString
    {
      get
      {
        return string.Format("USB::{0}::{1}::{2}::0::INSTR", 
                             LxiDataManager.Instance.UsbManufacturerId,
                             LxiDataManager.Instance.UsbModelCode,
                             LxiDataManager.Instance.SerialNumber);
      }
    }

    /// <SUMMARY>
    /// Gets the connect string for the Gpib interface. 
    /// </SUMMARY>
    internal static string GpibConnectString
    {
      get
      {
        if (!LxiDataManager.Instance.SupportsGpib)
        {
          return string.Empty;
        }
        return string.Format("GPIB::{0}::INSTR", LxiDataManager.Instance.GpibAddress);
      }
    }

    /// <SUMMARY> 
    /// Returns an XML string that is used by vendor tools to "discover" this instrument on the network,
    /// and obtain important information about itself. The structure of the XML 
    /// follows the schema described by the Identification.xsl file.   
    /// </SUMMARY> 
    [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
    public string IdentificationAsXml
    {
      get
      {
        return CreateIdentificationAsXml();
      }
    }

    /// <SUMMARY>
    /// Gets the XML schema that describes the XML that is returned by IdentificationAsXml. This is mostly used
    /// to validate the output from IdentificationAsXml. See the documentation for the LXI specification for
    /// details on the schema. 
    /// </SUMMARY>
    public string IdentificationSchema
    {
      get
      {
        return GetLxiIdentificationSchemaFileContents();
      }
    }
    

    /// <SUMMARY>
    /// Gets/sets the home page url of the system. 
    /// </SUMMARY>
    internal static Uri HomePageUrl
    {
      get
      {
        return WebSiteData.s_homePageUrl;
      }
      set
      {
        if (WebSiteData.s_homePageUrl != value)
        {
          WebSiteData.s_homePageUrl = value;
        }
      }
    }

    #endregion // Internal Properties

    #region Public Members
    /// <SUMMARY>
    /// Updates the sate of the Front Panel Indicator.
    /// </SUMMARY>
    /// <PARAM name="newValue"></PARAM>
    public void UpdateIsFrontPanelIndicatorEnabled(bool newValue)
    {
      _lxiDataManager.Identify = newValue;
    }

    /// <SUMMARY> 
    /// Creates an <SEE cref="HomePageData"/>. 
    /// </SUMMARY> 
    /// <VALUE>The newly created <SEE cref="HomePageData"/>.</VALUE> 
    [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
    public IHomePageData CreateHomePageData()
    {
      return new HomePageData(); 
    }

    /// <SUMMARY> 
    /// Creates a <SEE cref="LanConfigPageData"/>. 
    /// </SUMMARY> 
    /// <VALUE>The newly created <SEE cref="LanConfigPageData"/>.</VALUE> 
    [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
    public ILanConfigPageData CreateLanConfigPageData() 
    { 
      return new LanConfigPageData(); 
    }

    /// <SUMMARY> 
    /// Creates a <SEE cref="PasswordData"/>. 
    /// </SUMMARY> 
    /// <VALUE>The newly created <SEE cref="PasswordData"/>.</VALUE> 
    public IPasswordData CreatePasswordData()
    {
      return new PasswordData(); 
    }

    /// <SUMMARY> 
    /// Update the LAN configuration if anything has changed. 
    /// </SUMMARY> 
    /// <PARAM name="lanConfig"></PARAM>
    public void UpdateLanConfiguration(ILanConfigPageData lanConfig)
    {
      // An empty or changed host name clears the DNS cache before the update, so the next lookup
      // reflects the new name.
      if (string.IsNullOrEmpty(lanConfig.HostName) || lanConfig.HostName != _lxiDataManager.HostName)
      {
        _dnsHostNameCache = string.Empty;
        _ipAddressCache = string.Empty;
      }

      LxiDataResult result = _lxiDataManager.DoLanConfigurationUpdate(lanConfig);
      // Failures are only logged; the caller gets no indication.
      if (result != LxiDataResult.Success)
      {
        EventLogHelper.WriteEntry("UpdateLanConfiguration failed.", EventLogEntryType.Warning, EventId.ConfigurationError);
      }
    }

    /// <SUMMARY>
    /// Resets the instrument back to its factory defaults.
    /// </SUMMARY>
    public void FactoryDefaultsReset()
    {
      LxiDataResult result = _lxiDataManager.DoFactoryDefaultsReset();
      if (result != LxiDataResult.Success)
      {
        EventLogHelper.WriteEntry("WebSiteData.FactoryDefaultsReset failed.", EventLogEntryType.Error, EventId.ConfigurationError);
      }
    }

    /// <SUMMARY>
    /// Attempts an LXI "Soft" reset that preserves the LAN interface settings. Applications
    /// are allowed to wrap it or build additional functionality on top of it. 
    /// </SUMMARY>
    public void LanReset()
    {
      LxiDataResult result = _lxiDataManager.DoLciReset();
      if (result != LxiDataResult.Success)
      {
        EventLogHelper.WriteEntry("WebSiteData.LanReset failed.", EventLogEntryType.Error, EventId.ConfigurationError);
      }
    } 
    #endregion // Public Instance Members

    #region Internal Members

    /// <SUMMARY>
    /// Calculate the connect string for the LAN connection. 
    /// </SUMMARY>
    /// <PARAM name="netConfig"></PARAM>
    /// <RETURNS></RETURNS>
    internal static string HislipConnectString( NetworkConfiguration netConfig )
    {
      string connectStr = string.Empty;
      // Returns an empty string when HiSLIP is not advertised; the XML builder omits the HiSLIP
      // address element when this string is empty.
      if ( (LxiDataManager.Instance.MdnsServiceTypes & MdnsServiceTypes.HISlip) == 0 )
      {
        // HiSlip is not supported. 
        return string.Empty;
      }

      string deviceName = GetDnsHostnameWithReverseLookup(netConfig.IPAddress, netConfig.DnsServer1, netConfig.DnsServer2);
      // The comparison falls back to the mDNS name only when the lookup returned the bare address;
      // a real DNS name is always preferred. The mDNS host name goes through Punycode so non-ASCII
      // names become valid ASCII labels.
      if (deviceName == netConfig.IPAddress && LxiDataManager.Instance.MdnsEnabled)
      {
        // there was no DNS entry, but we are using MDNS. 
        deviceName = Punycode.ToAscii(LxiDataManager.Instance.HostNameMdnsResolved) + ".local";
      }
      int hiSlipPort = LxiDataManager.Instance.HislipPort;
      // The port is written only when it differs from 4880, the default. Example: port 4881 gives
      // "TCPIP::host::hislip0,4881::INSTR", port 4880 gives "TCPIP::host::hislip0::INSTR".
      if (hiSlipPort != DefaultHiSLipPort)
      {
        connectStr = string.Format("TCPIP::{0}::hislip0,{1}::INSTR", deviceName, hiSlipPort);
      }
      else
      {
        connectStr = string.Format("TCPIP::{0}::hislip0::INSTR", deviceName);
      }

      return connectStr;
    }

    /// <SUMMARY>
    /// Calculate the connect string for the LAN connection. 
    /// </SUMMARY>
    /// <PARAM name="netConfig"></PARAM>
    /// <RETURNS></RETURNS>
    internal static string Vxi112ConnectString(NetworkConfiguration netConfig)
    {
      return Vxi11ConnectString(/* Vxi112 */ true, netConfig);
    }

    /// <SUMMARY>
    /// Calculate the connect string for the LAN connection. 
    /// </SUMMARY>
    /// <PARAM name="netConfig"></PARAM>
    /// <RETURNS></RETURNS>
    internal static string Vxi113ConnectString(NetworkConfiguration netConfig)
    {
      return Vxi11ConnectString(/* Vxi112 */ false, netConfig);
    }

    /// <SUMMARY>
    /// Calculate the connect string for the LAN connection. 
    /// </SUMMARY>
    /// <PARAM name="config"></PARAM>
    /// <RETURNS></RETURNS>
    internal static string SocketConnectString( NetworkConfiguration config )
    {
      string deviceName = GetDnsHostnameWithReverseLookup(config.IPAddress, config.DnsServer1, config.DnsServer2);
      if (deviceName == config.IPAddress && LxiDataManager.Instance.MdnsEnabled)
      {
        // there was no DNS entry, but we are using MDNS. 
        deviceName = Punycode.ToAscii(LxiDataManager.Instance.HostNameMdnsResolved) + ".local";
      }
      return string.Format("TCPIP::{0}::{1}::SOCKET", deviceName, LxiDataManager.Instance.ScpiSocketPort);
    }

    /// <SUMMARY> 
    /// Converts a string like "001018116529" to "00-10-18-11-65-29" 
    /// </SUMMARY> 
    /// <PARAM name="flatMacAddress"> Flat representation to convert</PARAM> 
    /// <VALUE>a 6-byte representation of a MAC address</VALUE> 
    /// <EXCEPTION cref="System.ArgumentOutOfRangeException"> Invalid index. </EXCEPTION> 
    internal static string ConvertMacAddress(string flatMacAddress)
    {
      int charOffset = 0;
      StringBuilder strB = new StringBuilder();
      for (int i = 0; i < 6; i++)
      {
        // Exactly the first 12 characters are used, two per byte. Example: "0010181165ab" becomes
        // "00-10-18-11-65-AB"; extra characters are ignored and fewer throw
        // ArgumentOutOfRangeException.
        strB.Append(flatMacAddress.Substring(charOffset, 2));
        if (i < 5)
        {
          strB.Append("-");
        }
        charOffset = charOffset + 2;
      }
      return strB.ToString().ToUpper();
    }

    /// <SUMMARY> 
    /// Returns the DNS name if possible, otherwise the IP address as a string. 
    /// </SUMMARY> 
    /// <PARAM name="ipAddress">Address to look up in DNS server.</PARAM> 
    /// <PARAM name="primaryDns">Address of Primary DNS server.</PARAM> 
    /// <PARAM name="secondaryDns">Address of Secondary DNS server.</PARAM> 
    /// <VALUE>The hostname returned by the DNS server.</VALUE> 
    internal static string GetDnsHostnameWithReverseLookup(string ipAddress, string primaryDns, string secondaryDns)
    {
      // The cache holds one entry only: a lookup for a different address replaces it. Callers that
      // change the host name or LAN state must clear both fields, as UpdateLanConfiguration,
      // DataChangedHandler and LanStatusChangeHandler do, or a stale name keeps being returned.
      if (_ipAddressCache == ipAddress)
      {
        // found in the cache. 
        return _dnsHostNameCache;
      }

      // The cache is primed with the address itself, so every early return below leaves the
      // address cached as its own name. Later calls for the same address then skip DNS entirely
      // until the cache is cleared.
      _ipAddressCache = ipAddress;
      _dnsHostNameCache = ipAddress;
      if (string.IsNullOrEmpty(ipAddress) || ipAddress.Equals("0.0.0.0", StringComparison.Ordinal))
      {
        // Nobody to look up. The LAN Card was never configured or we did not
        // get the IP Address in the command line. 
        return ipAddress;
      }

      IPHostEntry info = null;
      string hostName = "";

      try
      {
        info = Dns.GetHostEntry(ipAddress);

        // We use the hostname from the forward to prevent 
        // Configuration errors from spoiling the name resolution.
        // Some versions of DNS servers (JNIOR and standard DNS Server)
        // will return the forward name in the reverse search. 
        IPHostEntry info2 = Dns.GetHostEntry(info.HostName);

        int i = 0;
        // Only the first IPv4 address of the forward result is compared, so a name that resolves
        // first to IPv6 entries still matches if its first IPv4 address equals the input.
        while (i < info2.AddressList.Length && info2.AddressList[i].AddressFamily != AddressFamily.InterNetwork)
        {
          i++;
        }
        // The reverse name is accepted only if it resolves forward to the same IPv4 address;
        // otherwise the address is returned unchanged.
        if (i >= info2.AddressList.Length || ipAddress != info2.AddressList[i].ToString())
        {
          // We were unable to do a forward lookup on the hostname we
          // received from the reverse lookup. This may mean that 
          // the addresses on this device are not properly registered 
          // with the DNS server.
          return ipAddress;
        }
      }
      catch (SocketException e)
      {
        EventLogHelper.WriteEntry(string.Format("Hostname lookup exception: {0}", e.Message), EventLogEntryType.Information, EventId.DnsTraffic);
        // No reverse lookup for this item, just return the input.
        return ipAddress;
      }

      hostName = info.HostName;

      // Now we have to validate our DNS server.
      // If our DNS server was unable to do a Reverse Lookup, the 
      // DNS server seems to return us its own address.
      // We can tell the many versions of the JNIOR DNS Servers
      // will return us the DNS name for the DNS server, 
      // so we can make a test to see if our configured 
      // DNS server does a "Roll Over" or not, which is a good thing.
      try
      {
        // Looking up the DNS servers themselves detects a server that answers every reverse query
        // with its own name. If the server's name is just its address, or equals the name found
        // for this device, the answer is treated as meaningless and the secondary server is tried.
        IPHostEntry info3 = Dns.GetHostEntry(primaryDns);

        // Check for a Roll Over.
        if (info3.HostName == info3.AddressList[0].ToString() || info3.HostName == hostName)
        {
          // Roll over on the Primary DNS Server.
          info3 = Dns.GetHostEntry(secondaryDns);
          // When both servers fail this check the address is returned, and it stays cached as its
          // own name.
          if (info3.HostName == info3.AddressList[0].ToString() || info3.HostName == hostName)
          {
            // Roll over on the Primary and Secondary DNS servers.
            return ipAddress;
          }
        }
      }
      catch (SocketException e)
      {
        EventLogHelper.WriteEntry(string.Format("Hostname lookup failed: DNS server lookup exception {0}", e.Message), EventLogEntryType.Information, EventId.DnsTraffic);
        // No reverse lookup for this item, just return the input.
        return ipAddress;
      }

      // This device is correctly configured in our DNS, so return the
      // hostname.

      _dnsHostNameCache = hostName;
      return hostName;
    }
    #endregion // Internal Members

    #region Private Methods

    /// <SUMMARY>
    /// Generates a VXI-11.2 or a VXI-11.3 connection string. 
    /// </SUMMARY>
    /// <PARAM name="wantVxi112">True to generate VXI-11.2. False to generate VXI-11.3</PARAM>
    /// <PARAM name="config">Generate connection strings from this instance.</PARAM>
    /// <RETURNS>VXI-11.2 or VXI-11.3 connect string as a string.</RETURNS>
    private static string Vxi11ConnectString(bool wantVxi112, NetworkConfiguration config)
    {
      string deviceType = "inst0";
      if (wantVxi112)
      {
        // VXI-11.2 addresses a GPIB device behind the gateway, so the GPIB address is appended.
        // Example: address 7 gives "TCPIP::host::gpib0,7::INSTR"; VXI-11.3 always uses "inst0".
        deviceType = string.Format("gpib0,{0}", LxiDataManager.Instance.GpibAddress);
      }
      string deviceName = GetDnsHostnameWithReverseLookup(config.IPAddress, config.DnsServer1, config.DnsServer2);
      if (deviceName == config.IPAddress && LxiDataManager.Instance.MdnsEnabled)
      {
        // there was no DNS entry, but we are using MDNS. 
        deviceName = Punycode.ToAscii(LxiDataManager.Instance.HostNameMdnsResolved) + ".local";
      }

      return string.Format("TCPIP::{0}::{1}::INSTR", deviceName, deviceType);
    }

    /// <SUMMARY>
    /// Returns an XElement with the specified information.
    /// </SUMMARY>
    /// <PARAM name="xmlns">The namespace of the document.</PARAM>
    /// <PARAM name="connectedDevices">A collection of connected device URIs.</PARAM>
    /// <RETURNS>An XElement with the specified information.</RETURNS>
    private static XElement BuildConnectedDevicesXml(XNamespace xmlns,
                                                     Collection<Uri> connectedDevices)
    {
      // Returning null makes LINQ to XML omit the element, so no empty ConnectedDevices element is
      // written.
      if (connectedDevices == null || connectedDevices.Count == 0)
      {
        return null;
      }
      else
      {
        return new XElement(xmlns + "ConnectedDevices",
          from device in connectedDevices select new XElement(xmlns + "DeviceURI", device));
      }
    }

    /// <SUMMARY>
    /// Returns an array of XElement objects with the specified information.
    /// </SUMMARY>
    /// <PARAM name="xmlns">The namespace of the document.</PARAM>
    /// <PARAM name="iviSoftwareModuleDecriptions">A collection of IviSoftwareModuleDescription objects.</PARAM>
    /// <RETURNS>An array of XElement objects with the specified information.</RETURNS>
    private static XElement[] BuildIviSoftwareModuleDescriptionXml(XNamespace xmlns,
                                                                   Collection<IviSoftwareModuleDescription>
                                                                     iviSoftwareModuleDecriptions)
    {
      // A null array is ignored by the XElement constructor, so no module names are written. A
      // module comment is written as an attribute only when it is non-empty.
      if (iviSoftwareModuleDecriptions == null || iviSoftwareModuleDecriptions.Count == 0)
      {
        return null;
      }
      else
      {
        return
          (from module in iviSoftwareModuleDecriptions
           select new XElement(xmlns + "IVISoftwareModuleName",
             module.Comment.Length > 0 ? new XAttribute("Comment", module.Comment) : null, module.Name)).ToArray();
      }
    }

    /// <SUMMARY>
    /// <para>Returns whether the instrument advertises a SCPI raw, VXI-11 or HiSLIP service.</para>
    /// <value>True if any of these services is advertised, false if otherwise.</value>
    /// </SUMMARY>
    private static bool IsInstrumentRunning
    {
      get
      {
        // True when at least one of the three service flags is set.
        return (LxiDataManager.Instance.MdnsServiceTypes & MdnsServiceTypes.ScpiRaw) == MdnsServiceTypes.ScpiRaw
          || (LxiDataManager.Instance.MdnsServiceTypes & MdnsServiceTypes.Vxi11) == MdnsServiceTypes.Vxi11
          || (LxiDataManager.Instance.MdnsServiceTypes & MdnsServiceTypes.HISlip) == MdnsServiceTypes.HISlip;
      }
    }

    /// <SUMMARY>
    /// <para>Returns an XML Element with the LXI extended functions information
    /// defined in the specified extendedFunctions string.</para>
    /// </SUMMARY>
    /// <PARAM name="xmlns">The namespace to use.</PARAM>
    /// <PARAM name="extendedFunctions">The LXI extended functions string.</PARAM>
    /// <RETURNS>Returns an XML Element with the information defined by
    /// extendedFunctions.</RETURNS>
    private static XElement BuildLxiExtendedFunctionsXml(XNamespace xmlns,
                                                         string extendedFunctions)
    {
      // Each function element is added only when its name occurs in the extensions string;
      // Contains matches substrings, so the names may appear anywhere in it.
      return new XElement(xmlns + "LXIExtendedFunctions",
          (extendedFunctions.Contains(LxiHiSLIP)) ?
          new XElement(xmlns + "Function",
              new XAttribute("FunctionName", LxiHiSLIP),
              new XAttribute("Version", "1.0"),
              new XElement(xmlns + "Port", LxiDataManager.Instance.HislipPort)
              ) : null,
          (extendedFunctions.Contains(LxiIPv6)) ?
          new XElement(xmlns + "Function",
              new XAttribute("FunctionName", LxiIPv6),
              new XAttribute("Version", "1.0")
              ) : null,
          (extendedFunctions.Contains(LxiVXI11)) ?
          new XElement(xmlns + "Function",
              new XAttribute("FunctionName", LxiVXI11),
              new XAttribute("Version", "1.0")
              ) : null
          );
    }

    /// <SUMMARY>
    /// <para>Retrieves the data from the LXI Data Manager as an Xml string,
    /// according to the LXI specification.</para>
    /// </SUMMARY>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    private static string CreateIdentificationAsXml()
    {
      // Versions below 1.2 produce no XML at all, and the check runs before the cache so an empty
      // string is returned even if a cached document exists.
      if (LxiDataManager.Instance.LxiVersionNumber < 1.2)
      {
        // Unsupported LXI version.
        return string.Empty;
      }

      Stopwatch stopWatch = new Stopwatch();

      // The generated XML is reused for 10 seconds after it was built, so repeated page requests
      // within that window skip the DNS lookups and rebuild. Example: built at 12:00:00, requests
      // up to 12:00:09.999 get the cached copy. DataChangedHandler and LanStatusChangeHandler
      // clear _lastXmlRoot so a change is visible on the next request.
      // Read once: a change handler on another thread may clear the cache meanwhile.
      XElement lastXmlRoot = _lastXmlRoot;
      if (lastXmlRoot != null && (_lastXmlCreateTime.Add(new TimeSpan(0, 0, 10)) > DateTime.Now))
      {
        return lastXmlRoot.ToString();
      }

      stopWatch.Start();

      try
      {
        // Note: This XML generation process is quite calculation intensive. 

        // Check to see if the RPC service is running. If it isn't, return an error page.
        // We do it this way to minimize the load on the system when creating the main page. 
        if (!IsInstrumentRunning)
        {
          EventLogHelper.WriteEntry("No Xml file was generated: the instrument is not responding.", EventLogEntryType.Error, EventId.GenericError);
          return "<Error>No Xml file was generated: the instrument is not responding.</Error>";
        }

        NetworkConfiguration nc = new NetworkConfiguration();
        if (!nc.Retrieve())
        {
          throw new InvalidOperationException("Unable to retrieve the network configuration.  One possible reason may be that the LAN card is disabled."); 
        }

        // If the address is still set to the initial ipconfig or autoip, then
        // there may be one of the many services that uses autoip for which we don't
        // want to advertise this device.
        if (nc.IPAddress.Equals("127.0.0.1") || nc.IPAddress.Equals("0.0.0.0"))
        {
          return CreateNoConnectionIdentificationAsXml(nc);
        }

        string dnsName = GetDnsHostnameWithReverseLookup(nc.IPAddress, nc.DnsServer1, nc.DnsServer2);
        // Unlike the connect string builders, the Hostname element gets the Punycode mDNS name
        // without ".local", and the bare address when mDNS is disabled.
        if (dnsName == nc.IPAddress)
        {
          // This device does not appear to be registered in a DNS server. 
          // If there is no DNS entry, but we know it was resolved (using MDNS), build ourselves a special name. 
          dnsName = LxiDataManager.Instance.MdnsEnabled ? Punycode.ToAscii(LxiDataManager.Instance.HostNameMdnsResolved) : nc.IPAddress;
        }

        string ipv6Address = string.Empty;
        string ipv6Gateway = string.Empty;
        int ipv6PrefixLength = 0;
        // IPv6 data is reported only from version 1.4 on; below that the address stays empty and
        // the IPv6 Interface element is left out.
        if(LxiDataManager.Instance.LxiVersionNumber >= 1.4)
        {
          ipv6PrefixLength = nc.Ipv6GlobalPrefixLength;
          ipv6Gateway = nc.Ipv6Gateway;
          // A zone suffix such as "%12" on a link-local gateway is cut off, so "fe80::1%12"
          // becomes "fe80::1".
          if(!string.IsNullOrEmpty(ipv6Gateway) && ipv6Gateway.Contains("%"))
          {
            ipv6Gateway = ipv6Gateway.Substring(0, ipv6Gateway.IndexOf('%'));
          }
          ipv6Address = nc.Ipv6GlobalAddress;
          // The global IPv6 address is preferred; the link-local address is used only when no
          // global one is set.
          if(string.IsNullOrEmpty(ipv6Address))
          {
            ipv6Address = nc.Ipv6LocalAddress;
          }
        }
        
        // Throws when the MAC string is shorter than 12 characters; the outer catch then turns
        // that into an error document.
        string macAddress = ConvertMacAddress(nc.MacAddress);

        Uri myIdentificationPage = new Uri(string.Format("http://{0}/Lxi/Identification", nc.IPAddress));

        string hislipConnString = HislipConnectString(nc);
        string socketConnString = SocketConnectString(nc);

        try
        {
          // create the XML tag names
          XNamespace xmlns = "http://www.lxistandard.org/InstrumentIdentification/1.0";
          XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
          XNamespace schemaLoc = string.Format("http://www.lxistandard.org/InstrumentIdentification/1.0 http://{0}/Lxi/IdentificationSchema", nc.IPAddress);

          // create the XML attributes (contents aren't specific to the device)
          XAttribute xsiType = new XAttribute(XNamespace.Xmlns + "xsi", xsi);
          XAttribute schemaLocation = new XAttribute(xsi + "schemaLocation", schemaLoc);

          XElement lxiDevice =
            new XElement(xmlns + "LXIDevice",
                         xsiType,
                         schemaLocation,
                         new XElement(xmlns + "Manufacturer", LxiDataManager.Instance.Manufacturer),
                         new XElement(xmlns + "Model", LxiDataManager.Instance.ModelName),
                         new XElement(xmlns + "SerialNumber", LxiDataManager.Instance.SerialNumber),
                         new XElement(xmlns + "FirmwareRevision", LxiDataManager.Instance.FirmwareRevision),
                         new XElement(xmlns + "ManufacturerDescription", LxiRequiredSupport.DefaultDescription()),
                         new XElement(xmlns + "HomepageURL", HomePageUrl),
                         new XElement(xmlns + "DriverURL", LxiDataManager.Instance.DriverUrl),
                         BuildConnectedDevicesXml(xmlns, LxiDataManager.Instance.ConnectedDevices),
                         new XElement(xmlns + "UserDescription", LxiDataManager.Instance.Description),
                         new XElement(xmlns + "IdentificationURL", myIdentificationPage),
                         new XElement(xmlns + "Interface",
                                      new XAttribute("InterfaceType", "LXI"),
                                      new XAttribute("IPType", "IPv4"),
                                      new XAttribute(xsi + "type", "NetworkInformation"),
                                      LxiDataManager.Instance.LxiVersionNumber >= 1.4 && !string.IsNullOrEmpty(hislipConnString) ?
                                      new XElement(xmlns + "InstrumentAddressString", hislipConnString) : null,
                                      new XElement(xmlns + "InstrumentAddressString", Vxi113ConnectString(nc)),
                                      new XElement(xmlns + "InstrumentAddressString", socketConnString),
                                      new XElement(xmlns + "Hostname", dnsName),
                                      new XElement(xmlns + "IPAddress", nc.IPAddress),
                                      new XElement(xmlns + "SubnetMask", nc.Subnet),
                                      new XElement(xmlns + "MACAddress", macAddress),
                                      new XElement(xmlns + "Gateway", nc.Gateway),
                                      new XElement(xmlns + "DHCPEnabled", nc.Dhcp.ToString().ToLower()),
                                      new XElement(xmlns + "AutoIPEnabled", nc.AutoIpEnabled.ToString().ToLower())
                                      ),
                      !string.IsNullOrEmpty(ipv6Address) ?
                         new XElement(xmlns + "Interface",
                                      new XAttribute("InterfaceType", "LXI"),
                                      new XAttribute("IPType", "IPv6"),
                                      new XAttribute(xsi + "type", "NetworkInformation"),
                                      !string.IsNullOrEmpty(hislipConnString) ?
                                      new XElement(xmlns + "InstrumentAddressString", hislipConnString) : null,
                                      new XElement(xmlns + "InstrumentAddressString", socketConnString),
                                      new XElement(xmlns + "Hostname", dnsName),
                                      new XElement(xmlns + "IPAddress", ipv6Address),
                                      new XElement(xmlns + "SubnetMask", ipv6PrefixLength > 0 ? ipv6PrefixLength.ToString(CultureInfo.InvariantCulture) : string.Empty),
                                      new XElement(xmlns + "MACAddress", macAddress),
                                      new XElement(xmlns + "Gateway", ipv6Gateway),
                                      new XElement(xmlns + "DHCPEnabled", nc.Dhcp.ToString().ToLower()),
                                      new XElement(xmlns + "AutoIPEnabled", nc.AutoIpEnabled.ToString().ToLower())
                                      ) : null,
                         BuildIviSoftwareModuleDescriptionXml(xmlns, LxiDataManager.Instance.IviSoftwareModuleDescriptions),
                         LxiDataManager.Instance.Extension.Length == 0 ? null : new XElement(xmlns + "Extension", LxiDataManager.Instance.Extension),
                         LxiDataManager.Instance.LxiVersionNumber < 1.4 ? new XElement(xmlns + "LXIClass", LxiDataManager.Instance.LxiClass) : null,
                         new XElement(xmlns + "LXIVersion", LxiDataManager.Instance.LxiVersion),
                         LxiDataManager.Instance.LxiVersionNumber >= 1.4 ?
                             BuildLxiExtendedFunctionsXml(xmlns, LxiDataManager.Instance.LxiExtensions) : null
                    );

          // The timing includes the DNS lookups above; only builds over 2 seconds are logged.
          stopWatch.Stop();
          if (stopWatch.ElapsedMilliseconds > 2000)
          {
            EventLogHelper.WriteEntry(string.Format("Lxi XML took {0} mSec to create.", stopWatch.ElapsedMilliseconds), EventLogEntryType.Information, EventId.ConfigurationError);
          }
          // The time and root are stored only after a successful build, so error results are never
          // cached.
          _lastXmlCreateTime = DateTime.Now;
          _lastXmlRoot = lxiDevice;
          return lxiDevice.ToString();
        }
        catch (NullReferenceException nre)
        {
          string message = "Failed to complete generation of the XML Identification Page. The last exception was " + nre.Message;
          EventLogHelper.WriteEntry(message, EventLogEntryType.Error, EventId.GenericError);
          // We could not complete the string
          message = "<Error><Message>" + message + "</Message>";
          message = message + "<ErrorStack><![CDATA[" + nre.StackTrace + "]]></ErrorStack></Error>";
          return message;
        }
      }
      catch(Exception e)
      {
        string message = "<Error>Unknown failure while creating the XML string.";
        message = message + "\n The original exception message was " + e.Message + " of type " + e.GetType() + "</Error>";
        return message;
      }
    }

    /// <SUMMARY>
    /// <para>Retrieves the data from the LXI Data Manager as an Xml string
    /// based on provided settings, according to the LXI specification.</para>
    /// </SUMMARY>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    private static string CreateNoConnectionIdentificationAsXml(NetworkConfiguration config)
    {
      try
      {
        string macAddress = "00-00-00-00-00-00";
        string myIdentificationPage = "http://127.0.0.1/Lxi/Identification";
        string hislipConnectionString = "TCPIP::127.0.0.1::hislip0::INSTR";
        string vxi113ConnectionString = "TCPIP::127.0.0.1::inst0::INSTR";
        string socketConnectionString = string.Format("TCPIP::127.0.0.1::{0}::SOCKET", LxiDataManager.Instance.ScpiSocketPort);

        // create the XML tag names
        XNamespace xmlns = "http://www.lxistandard.org/InstrumentIdentification/1.0";
        XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
        XNamespace schemaLoc = string.Format("http://www.lxistandard.org/InstrumentIdentification/1.0 http://127.0.0.1/Lxi/IdentificationSchema");

        // create the XML attributes (contents aren't specific to the device)
        XAttribute xsiType = new XAttribute(XNamespace.Xmlns + "xsi", xsi);
        XAttribute schemaLocation = new XAttribute(xsi + "schemaLocation", schemaLoc);

        // build the LXI identification xml document.
        XElement elem =
          new XElement(xmlns + "LXIDevice",
                       xsiType,
                       schemaLocation,
                       new XElement(xmlns + "Manufacturer", LxiDataManager.Instance.Manufacturer),
                       new XElement(xmlns + "Model", LxiDataManager.Instance.ModelName),
                       new XElement(xmlns + "SerialNumber", LxiDataManager.Instance.SerialNumber),
                       new XElement(xmlns + "FirmwareRevision", LxiDataManager.Instance.FirmwareRevision),
                       new XElement(xmlns + "ManufacturerDescription", LxiRequiredSupport.DefaultDescription()),
                       new XElement(xmlns + "HomepageURL", HomePageUrl),
                       new XElement(xmlns + "DriverURL", LxiDataManager.Instance.DriverUrl),
                       new XElement(xmlns + "UserDescription", LxiDataManager.Instance.Description),
                       new XElement(xmlns + "IdentificationURL", myIdentificationPage),
                       new XElement(xmlns + "Interface",
                                    new XAttribute("InterfaceType", "LXI"),
                                    new XAttribute("IPType", "IPv4"),
                                    new XAttribute(xsi + "type", "NetworkInformation"),
                                    LxiDataManager.Instance.LxiVersionNumber >= 1.4 && !string.IsNullOrEmpty(hislipConnectionString) ?
                                    new XElement(xmlns + "InstrumentAddressString", hislipConnectionString) : null,
                                    new XElement(xmlns + "InstrumentAddressString", vxi113ConnectionString),
                                    new XElement(xmlns + "InstrumentAddressString", socketConnectionString),
                                    new XElement(xmlns + "Hostname", "localhost"),
                                    new XElement(xmlns + "IPAddress", "127.0.0.1"),
                                    new XElement(xmlns + "SubnetMask", "255.255.255.0"),
                                    new XElement(xmlns + "MACAddress", macAddress),
                                    new XElement(xmlns + "Gateway", "0.0.0.0"),
                                    new XElement(xmlns + "DHCPEnabled", config.Dhcp.ToString().ToLower()),
                                    new XElement(xmlns + "AutoIPEnabled", config.AutoIpEnabled.ToString().ToLower())
                                    ),
                       BuildIviSoftwareModuleDescriptionXml(xmlns, LxiDataManager.Instance.IviSoftwareModuleDescriptions),
                       LxiDataManager.Instance.Extension.Length == 0 ? null : new XElement(xmlns + "Extension", LxiDataManager.Instance.Extension),
                       LxiDataManager.Instance.LxiVersionNumber < 1.4 ? new XElement(xmlns + "LXIClass", LxiDataManager.Instance.LxiClass) : null,
                       new XElement(xmlns + "LXIVersion", LxiDataManager.Instance.LxiVersion),
                       LxiDataManager.Instance.LxiVersionNumber >= 1.4 ? BuildLxiExtendedFunctionsXml(xmlns, LxiDataManager.Instance.LxiExtensions) : null
            );

        return elem.ToString();
      }
      catch (Exception e)
      {
        string message = "<Error>Unknown failure while creating the No Connection XML string.";
        message = message + "\n The original exception message was " + e.Message + " of type " + e.GetType() + "</Error>";
        return message;
      }
    }

    /// <SUMMARY>
    /// <para>Gets the contents of the LxiIdentification.xsd schema file.</para>
    /// </SUMMARY>
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    private static string GetLxiIdentificationSchemaFileContents()
    {
      try
      {
        using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
        {
          // If the key is missing, regKey is null and GetValue throws; the catch below returns an
          // error string.
          using (RegistryKey regKey = key.OpenSubKey(@"SOFTWARE\Wow6432Node\Keysight\CCL\Lxi Server", RegistryKeyPermissionCheck.ReadSubTree))
          {

            string installPath = regKey.GetValue("InstallLocation") as string;
            if (installPath == null)
            {
              return "<Error>Could not find LXI Server install path. LXI Server does not appear to be installed correctly on this machine.</Error>";
            }

            // From version 1.4 on the current schema is returned; older versions use the copy
            // under PreLxi1_4.
            string schemaPath = System.IO.Path.Combine(System.IO.Path.Combine(installPath, "Schemas"), (LxiDataManager.Instance.LxiVersionNumber >= 1.4) ? "LxiIdentification.xsd" : @"PreLxi1_4\LxiIdentification.xsd");

            if (!System.IO.File.Exists(schemaPath))
            {
              return "<Error>Could not locate schema at '" + schemaPath + "'. LXI Server does not appear to be installed correctly on this machine.</Error>";
            }
            return System.IO.File.ReadAllText(schemaPath);
          }
        }
      }
      catch (Exception e)
      {
        string message = "<Error>Unknown failure while retrieving the LxiIdentification.xsd file contents.";
        message = message + "\n The original exception message was " + e.Message + " of type " + e.GetType() + "</Error>";
        return message;
      }
    }

    /// <SUMMARY>
    /// DNS cache has been flushed and we need to update. 
    /// </SUMMARY>
    private void LanStatusChangeHandler()
    {
      // A LAN status change invalidates both the cached XML and the cached DNS name, since the
      // address or name may have changed.
      _lastXmlCreateTime = DateTime.MinValue;
      _lastXmlRoot = null;
      _ipAddressCache = string.Empty;
      _dnsHostNameCache = string.Empty; 
    }

    /// <SUMMARY>
    /// Event handler for when Identity or IsFrontPanelIndicatorEnabled
    /// have been updated.
    /// </SUMMARY>
    /// <PARAM name="sender">Identity or IsFrontPanelIndicatorEnabled object.</PARAM>
    /// <PARAM name="e"></PARAM>
    private void DataChangedHandler(object sender, DataChangedEventArgs e)
    {
      // Only a host name change clears the DNS cache; every other data change just forces the XML
      // to be rebuilt.
      if (e.DataId == LxiDataId.HostName)
      {
        _dnsHostNameCache = string.Empty;
        _ipAddressCache = string.Empty;
      }
      _lastXmlCreateTime = DateTime.MinValue;
      _lastXmlRoot = null;
    }

    #endregion // Private Methods 
  }
}
