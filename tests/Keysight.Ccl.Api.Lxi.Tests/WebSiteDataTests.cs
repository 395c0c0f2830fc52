/*
 * Tests the web-page data built on WebSiteData.Instance: the identification XML and its schema,
 * home page, LAN configuration and password data, and the reset and front-panel indicator
 * operations. The constructor puts the shared manager into the state in which identification is
 * served and reads the live network adapter, so expected strings are built from this machine
 * rather than written in. Server operations are seen by counting delegates installed while this
 * process is registered as the LXI server. Waits use TestSupport.WaitUntil wherever the library
 * rebuilds data in the background.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Keysight.Ccl.Api.SystemManagement;
using Microsoft.Win32;
using Xunit;

namespace Keysight.Ccl.Api.Lxi.Tests
{
    [Collection(InstrumentProcess.Name)]
    public class WebSiteDataTests
    {
        private readonly LxiDataManager _mgr = LxiDataManager.Instance;
        /// <summary>
        /// The site interface under test, taken from the WebSiteData singleton.
        /// </summary>
        private readonly IWebSiteData _site;
        /// <summary>
        /// The live adapter configuration, read in the constructor and used to compute expected
        /// addresses and names.
        /// </summary>
        private readonly NetworkConfiguration _adapter = new NetworkConfiguration();

        /// <summary>
        /// xUnit creates a new instance for each test, so this setup runs before every test: all
        /// instrument services, LXI 1.5 and mDNS on.
        /// </summary>
        public WebSiteDataTests()
        {
            _mgr.MdnsServiceTypes = TestSupport.InstrumentServices;
            _mgr.LxiVersionNumber = 1.5;
            _mgr.MdnsEnabled = true;
            _site = WebSiteData.Instance;
            Assert.True(_adapter.Retrieve());
        }

        /// <summary>
        /// The name the VISA strings use: the DNS name of the address, or else the mDNS name.
        /// </summary>
        private string DeviceName(string mdnsHostName)
        {
            // A reverse lookup that returns the IP address itself means no DNS name was found, so
            // the mDNS name with ".local" is used instead.
            string dnsName = WebSiteData.GetDnsHostnameWithReverseLookup(_adapter.IPAddress, _adapter.DnsServer1, _adapter.DnsServer2);
            return dnsName == _adapter.IPAddress ? mdnsHostName + ".local" : dnsName;
        }

        private static string DashedMac(string mac)
        {
            // Splits a 12-character MAC into six two-character groups joined by hyphens, the form
            // the pages use.
            return string.Join("-", Enumerable.Range(0, 6).Select(i => mac.Substring(i * 2, 2)));
        }

        private LxiDataServerOperation Count(int[] counter)
        {
            // A one-element array serves as the counter so the increments made inside the delegate
            // are visible to the test; the delegate returns 0.
            return () => { counter[0]++; return 0; };
        }

        private void AssertValidAgainstSchema(string xml)
        {
            // Validates against the schema the site serves; any validation error fails the test
            // with its message.
            XmlSchemaSet schemas = new XmlSchemaSet();
            schemas.Add(null, XmlReader.Create(new StringReader(_site.IdentificationSchema)));
            XDocument.Parse(xml).Validate(schemas, (sender, e) => Assert.Fail(e.Message));
        }

        [Fact]
        public void IdentificationXmlDescribesTheInstrumentAndValidates()
        {
            _mgr.Manufacturer = "Acme";
            _mgr.ModelName = "M1000";
            _mgr.SerialNumber = "SN12345";
            _mgr.HislipPort = 4881;
            _mgr.UpdateIviSoftwareModuleDescriptions(new Collection<IviSoftwareModuleDescription>
            {
                new IviSoftwareModuleDescription("AcmeScope", "IVI-COM")
            });
            try
            {
                string xml = null;
                // The XML is rebuilt in the background, so the test polls until the new HiSLIP
                // port shows up and passes the last XML as the failure message.
                Assert.True(TestSupport.WaitUntil(() => (xml = _site.IdentificationAsXml).Contains("hislip0,4881")), xml);
                Assert.Contains("<Manufacturer>Acme</Manufacturer>", xml);
                Assert.Contains("<SerialNumber>SN12345</SerialNumber>", xml);
                Assert.Contains("<IPAddress>" + _adapter.IPAddress + "</IPAddress>", xml);
                Assert.Contains("<MACAddress>" + DashedMac(_adapter.MacAddress) + "</MACAddress>", xml);
                // The VISA address uses the DNS name of the address, or the resolved mDNS name
                // when there is none.
                Assert.Contains("<InstrumentAddressString>TCPIP::" + DeviceName(_mgr.HostNameMdnsResolved) + "::hislip0,4881::INSTR</InstrumentAddressString>", xml);
                Assert.Contains("<IVISoftwareModuleName Comment=\"IVI-COM\">AcmeScope</IVISoftwareModuleName>", xml);

                AssertValidAgainstSchema(xml);

                // A data change clears the 10 s cache.
                _mgr.Description = "Rebuilt " + Guid.NewGuid();
                // The new description must show up within three seconds.
                Assert.True(TestSupport.WaitUntil(() => _site.IdentificationAsXml.Contains(_mgr.Description), 3000));

                // With only Http announced, the identification turns into an <Error> document.
                _mgr.MdnsServiceTypes = MdnsServiceTypes.Http;
                Assert.True(TestSupport.WaitUntil(() => _site.IdentificationAsXml.StartsWith("<Error>", StringComparison.Ordinal), 3000));

                _mgr.LxiVersionNumber = 1.1;
                // Under LXI version 1.1 the identification is an empty string, with no wait.
                Assert.Equal(string.Empty, _site.IdentificationAsXml);
            }
            finally
            {
                _mgr.LxiVersionNumber = 1.5;
                _mgr.MdnsServiceTypes = TestSupport.InstrumentServices;
                _mgr.HislipPort = 4880;
            }
        }

        [Fact]
        public void IdentificationSchemaFollowsTheLxiVersionAndTheInstallLocation()
        {
            try
            {
                // The 1.5 schema has LXIExtendedFunctions; the 1.3 schema has LXIClass instead,
                // and the rebuilt XML validates against it.
                Assert.Contains("LXIExtendedFunctions", _site.IdentificationSchema);
                _mgr.LxiVersionNumber = 1.3;
                string schema = _site.IdentificationSchema;
                Assert.Contains("LXIClass", schema);
                Assert.DoesNotContain("LXIExtendedFunctions", schema);
                string xml = null;
                Assert.True(TestSupport.WaitUntil(() => (xml = _site.IdentificationAsXml).Contains("<LXIClass>"), 3000));
                AssertValidAgainstSchema(xml);

                // Deleting the registry key removes the install location, so the schema cannot be
                // found and an <Error> is returned; finally writes the key again.
                Registry.LocalMachine.DeleteSubKeyTree(TestSupport.LxiServerKey, false);
                Assert.StartsWith("<Error>", _site.IdentificationSchema);
            }
            finally
            {
                _mgr.LxiVersionNumber = 1.5;
                TestSupport.WriteInstallLocation();
            }
        }

        [Fact]
        public void HomePageShowsConnectionsAndQuickStatus()
        {
            _mgr.HislipPort = 4881;
            string mdnsHostName = _mgr.HostNameMdnsResolved;
            try
            {
                IHomePageData page = _site.CreateHomePageData();
                string device = DeviceName(mdnsHostName);
                // Each connect string puts the device name between "TCPIP::" and the resource:
                // inst0 for VXI-11.3, gpib0 with the manager's GPIB address, the socket port, and
                // hislip0 with the port 4881 set above.
                Assert.Equal("TCPIP::" + device + "::inst0::INSTR", page.Vxi113ConnectString);
                Assert.Equal("TCPIP::" + device + "::gpib0," + _mgr.GpibAddress + "::INSTR", page.Vxi112ConnectString);
                Assert.Equal("TCPIP::" + device + "::" + _mgr.ScpiSocketPort + "::SOCKET", page.SocketConnectString);
                Assert.Equal("TCPIP::" + device + "::hislip0,4881::INSTR", page.HislipConnectString);
                Assert.Equal(mdnsHostName + ".local", page.MdnsHostName);
                Assert.Equal(DashedMac(_adapter.MacAddress), page.MacAddress);
                Assert.Equal("4881", page.HislipPort);
                Assert.Equal(_mgr.ScpiSocketPort.ToString(), page.ScpiSocketPort);

                string message = "Self test " + Guid.NewGuid();
                _mgr.QuickStatusMessage = message;
                // The page flags the quick status as updated once the manager's new message
                // reaches it.
                Assert.True(TestSupport.WaitUntil(() => page.IsQuickStatusUpdated && page.QuickStatusMessage == message));

                _mgr.MdnsEnabled = false;
                // With mDNS off, the host name shows a fixed text straight away.
                Assert.Equal("mDNS Disabled", page.MdnsHostName);
            }
            finally
            {
                _mgr.MdnsEnabled = true;
                _mgr.HislipPort = 4880;
            }
        }

        [Fact]
        public void LanConfigurationPageReflectsAndUpdatesTheSettings()
        {
            int[] updates = { 0 };
            // Counts how often the LAN configuration update reaches the registered server.
            _mgr.LanConfigurationUpdate = Count(updates);
            _mgr.SetAsLxiServer();
            try
            {
                ILanConfigPageData page = _site.CreateLanConfigPageData();
                Assert.Equal(_adapter.IPAddress, page.IPAddress);
                Assert.Equal(_adapter.Subnet, page.SubnetMask);
                Assert.Equal(_adapter.HostName, page.HostName);
                Assert.Equal(_adapter.Dhcp, page.IPAddressConfiguration);
                Assert.Equal(_mgr.Description, page.Description);
                Assert.Equal(_mgr.HislipPort, page.HislipPort);
                Assert.True(page.MdnsEnabled);

                string hostName = "lxi-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                page.HostName = hostName;
                page.Description = "Bench scope";
                page.HislipPort = 4890;
                page.MdnsEnabled = false;
                // A null DNS server is stored as an empty string.
                page.DnsServer2 = null;
                // One update call stores every changed field and calls the server delegate exactly
                // once.
                _site.UpdateLanConfiguration(page);

                Assert.Equal(1, updates[0]);
                Assert.Equal(hostName, _mgr.HostName);
                Assert.Equal("Bench scope", _mgr.Description);
                Assert.Equal(4890, _mgr.HislipPort);
                Assert.False(_mgr.MdnsEnabled);
                // The page's IP address, taken from the adapter, is stored as the LAN
                // configuration address.
                Assert.Equal(_adapter.IPAddress, _mgr.LanConfigIpAddress);
                Assert.Equal(string.Empty, _mgr.LanConfigDnsServer2);

                // A null description is stored as an empty string.
                page.Description = null;
                _site.UpdateLanConfiguration(page);
                Assert.Equal(string.Empty, _mgr.Description);
            }
            finally
            {
                _mgr.ClearAsLxiServer();
                _mgr.MdnsEnabled = true;
                _mgr.HislipPort = 4880;
            }
        }

        [Fact]
        public void LanResetAndFactoryDefaultsReachTheServer()
        {
            int[] lciResets = { 0 };
            int[] factoryResets = { 0 };
            _mgr.LciReset = Count(lciResets);
            _mgr.FactoryDefaultsReset = Count(factoryResets);
            _mgr.SetAsLxiServer();
            try
            {
                // Each call reaches its delegate once while this process is the LXI server.
                _site.LanReset();
                _site.FactoryDefaultsReset();
                Assert.Equal(1, lciResets[0]);
                Assert.Equal(1, factoryResets[0]);
            }
            finally
            {
                _mgr.ClearAsLxiServer();
            }
        }

        [Fact]
        public void FrontPanelIndicatorDrivesIdentify()
        {
            try
            {
                // Turning the indicator on makes Identify the current LAN status; turning it off
                // leaves any other status.
                _site.UpdateIsFrontPanelIndicatorEnabled(true);
                Assert.True(_site.CreateHomePageData().IsFrontPanelIndicatorEnabled);
                Assert.Equal(LanStatus.Identify, LanStatusManager.CurrentLanStatus);
            }
            finally
            {
                _site.UpdateIsFrontPanelIndicatorEnabled(false);
            }
            Assert.False(_site.CreateHomePageData().IsFrontPanelIndicatorEnabled);
            Assert.NotEqual(LanStatus.Identify, LanStatusManager.CurrentLanStatus);
        }

        [Fact]
        public void PasswordIsStoredAsSaltedHash()
        {
            IPasswordData password = _site.CreatePasswordData();
            string oldSalt = password.PasswordSalt;
            try
            {
                password.SetPassword("x");
                Assert.NotEqual(oldSalt, password.PasswordSalt);
                // The expected hash is SHA-256 of the UTF-8 text "salt:password", written as
                // uppercase hex.
                byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(password.PasswordSalt + ":x"));
                Assert.Equal(string.Concat(hash.Select(b => b.ToString("X2"))), password.PasswordHash);

                // A given hash and salt are stored unchanged, with no hashing.
                password.SetPasswordHash("0123ABCD", "salt-1");
                Assert.Equal("0123ABCD", password.PasswordHash);
                Assert.Equal("salt-1", password.PasswordSalt);

                password.PasswordCheckingEnabled = false;
                // Reloading the stored data shows the flag was persisted.
                LxiStoredData.Refresh();
                Assert.False(password.PasswordCheckingEnabled);
            }
            finally
            {
                // Password checking is turned back on so later tests see the usual state.
                password.PasswordCheckingEnabled = true;
            }
        }
    }
}
