/*
 * Holds the shared mDNS logic for the LXI mediator: default host and service names, conversion
 * between strings and null-terminated UTF-8 buffers, adapter index lookup, and pushing service
 * flags and names into the native mDNS layer under a persistence lock. Its properties read and
 * write LxiDataManager.Instance directly, and most are virtual so a derived class can add change
 * notification. The constructor caches the manufacturer and loads the network configuration.
 * MdnsMediator's constructor then calls Initialize so that empty or unset names get defaults.
 */
using System;
using System.Net.NetworkInformation;
using System.Text;
using Keysight.Ccl.Api.SystemManagement;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;

namespace Keysight.Ccl.Api.Lxi
{
    public abstract class MdnsMediatorBase : IDisposable
    {
        private const string c_defaultApplicationServicePath =
            @"Keysight\Application Services";
        internal static int s_defaultScpiTelnetPortNumber = 5024;
        internal static int s_defaultHISlipPortNumber = 4880;

        /// <summary>
        /// Read once in the constructor and reused by every registration, whereas model, serial and
        /// firmware are read afresh each time.
        /// </summary>
        private string m_venderName;
        private NetworkConfiguration m_networkConfig;

        protected MdnsMediatorBase()
        {
            m_venderName = LxiDataManager.Instance.Manufacturer;
            m_networkConfig = new NetworkConfiguration();
            RetrieveNetworkConfig();
        }

        protected void Initialize()
        {
            InitializeNamesAndStatus();
        }

        protected void InitializeNamesAndStatus()
        {
            RetrieveNetworkConfig();
            // Initialize the Host Name, if not already set as such.            
            if (string.IsNullOrEmpty(this.DesiredHostName) || string.Equals(this.DesiredHostName, "UnsetHostname"))
            {
                // The literal UnsetHostname is treated the same as an empty name, so both get the
                // default.
                this.SetDesiredHostNameToDefault();
                // Copying here keeps the resolved name equal to the desired name whether or not
                // the DesiredHostName setter's change check fired.
                this.ResolvedHostName = this.DesiredHostName;
            }

            // Initialize the Service Name, if not already set.
            if (string.IsNullOrEmpty(this.DesiredServiceName))
            {
                this.DesiredServiceName =
                    BuildLxiDefaultServiceName(LxiDataManager.Instance.InstrumentType,
                                                LxiDataManager.Instance.ModelName, LxiDataManager.Instance.SerialNumber);
                // The base DesiredServiceName setter stores only the description, so the resolved
                // name is copied here. In MdnsMediator this assignment finds the value already
                // equal and does nothing.
                this.ResolvedServiceName = this.DesiredServiceName;
            }
        }

        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "DoLan", Justification = "Maintain backwards compatibility.")]
        public virtual void DoLanConfigurationInitialize()
        {
            // SetFactoryDefaultNames calls this, so it throws for any derived type that does not
            // override it.
            throw new NotImplementedException("Derived types must implement DoLanConfigurationInitialize");
        }

        /// <summary>
        /// Both desired names are set before DoLanConfigurationInitialize, which in MdnsMediator
        /// enables mDNS and copies them to the resolved names. The service name is always rebuilt.
        /// The host name becomes the network host name when there is one, and otherwise stays as
        /// stored unless it is empty or unset.
        /// </summary>
        public void SetFactoryDefaultNames()
        {
            // Builds the default service name from the data manager, as InitializeNamesAndStatus does.
            this.DesiredServiceName = BuildLxiDefaultServiceName(
                                        LxiDataManager.Instance.InstrumentType,
                                        LxiDataManager.Instance.ModelName, LxiDataManager.Instance.SerialNumber);
            this.SetDesiredHostNameToDefault();
            this.DoLanConfigurationInitialize();
        }

        protected void SetDesiredHostNameToDefault()
        {
            // Refreshed so that NetworkConfig.HostName reflects the current adapter settings
            // before it is tested.
            RetrieveNetworkConfig();
            // The network host name wins over the default; the built name is used only if the
            // network name is empty and the stored name is empty or unset.
            if (!string.IsNullOrEmpty(NetworkConfig.HostName))
            {
                this.DesiredHostName = NetworkConfig.HostName;
            }
            if (string.IsNullOrEmpty(this.DesiredHostName) || string.Equals(this.DesiredHostName, "UnsetHostname"))
            {
                this.DesiredHostName = BuildLxiDefaultHostName();
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "keysight", Justification = "UNRESOLVED CA WARNING")]
        internal static string BuildLxiDefaultHostName()
        {
            // An InvalidOperationException while reading the model or serial, or while building
            // the name, yields the fixed fallback name. Other exceptions propagate.
            try
            {
                string serial = LxiDataManager.Instance.SerialNumber;

                return LxiStoredData.ConstructDefaultHostName(
                    LxiDataManager.Instance.ModelName, 7, serial, 5);
            }
            catch (InvalidOperationException)
            {
                return "K-NoModel-NoSer";
            }
        }

        internal static string BuildLxiDefaultServiceName(string instrumentType, string modelName, string serialNumber)
        {
            string vendorName = LxiDataManager.Instance.Manufacturer;

            // All three arguments and the manufacturer are dereferenced for their lengths, so a
            // null in any of them throws NullReferenceException.
            int totalSize = instrumentType.Length + modelName.Length + serialNumber.Length;
            // Budget of 63 characters, the DNS label limit, minus the vendor and the 5 separator
            // characters of the format below. Example: vendor length 8 leaves 50; type 10 + model
            // 12 + serial 40 = 62, so 12 characters are cut from the front of the serial. At most
            // the whole serial is cut.
            int neededSize = (63 - (vendorName.Length + 5));  // ' ', '-'+ ' ', ' ', '-', ' '
            int startIndex = 0;

            if (totalSize > neededSize)
            {
                // Shorten the result, but remove from the left instead of the right. This will give us the (hopefully more unique) part of the serial number.
                startIndex = Math.Min(totalSize - neededSize, serialNumber.Length);
            }

            // Must build serial number name as described in MDNS spec:
            return string.Format(
                            "{0} {1} {2} - {3}",
                            vendorName, modelName,
                            instrumentType,
                            serialNumber.Substring(startIndex)
                            );
        }

        /// <summary>
        /// Each of the six flags drives one native announce switch: a set flag turns that
        /// announcement on and a clear flag turns it off. The call therefore replaces the whole
        /// announced set rather than adding to it.
        /// </summary>
        internal static void SetAllLxiServiceAnnouncements(MdnsServiceTypes serviceTypes)
        {
            NativeMethods.mDnsSetHttpAnnounce((serviceTypes & MdnsServiceTypes.Http) != 0);
            NativeMethods.mDnsSetLxiAnnounce((serviceTypes & MdnsServiceTypes.Lxi) != 0);
            NativeMethods.mDnsSetScpiRawAnnounce((serviceTypes & MdnsServiceTypes.ScpiRaw) != 0);
            NativeMethods.mDnsSetScpiTelnetAnnounce((serviceTypes & MdnsServiceTypes.ScpiTelnet) != 0);
            NativeMethods.mDnsSetVxi11Announce((serviceTypes & MdnsServiceTypes.Vxi11) != 0);
            NativeMethods.mDnsSetHiSlipAnnounce((serviceTypes & MdnsServiceTypes.HISlip) != 0);
        }

        /// <summary>
        /// Reads the six native announce switches back into flags, the inverse of
        /// SetAllLxiServiceAnnouncements. Any flag outside those six is never set.
        /// </summary>
        internal static MdnsServiceTypes GetCurrentLxiServices()
        {
            MdnsServiceTypes result = MdnsServiceTypes.None;

            if (NativeMethods.mDnsGetHttpAnnounce())
            {
                result |= MdnsServiceTypes.Http;
            }
            if (NativeMethods.mDnsGetLxiAnnounce())
            {
                result |= MdnsServiceTypes.Lxi;
            }
            if (NativeMethods.mDnsGetScpiRawAnnounce())
            {
                result |= MdnsServiceTypes.ScpiRaw;
            }
            if (NativeMethods.mDnsGetScpiTelnetAnnounce())
            {
                result |= MdnsServiceTypes.ScpiTelnet;
            }
            if (NativeMethods.mDnsGetVxi11Announce())
            {
                result |= MdnsServiceTypes.Vxi11;
            }
            if (NativeMethods.mDnsGetHiSlipAnnounce())
            {
                result |= MdnsServiceTypes.HISlip;
            }

            return result;
        }

        /// <summary>
        /// Writes at most outUtf8.Length - 1 bytes, then a 0 terminator. Example: a 256-byte buffer
        /// and a 300-byte encoding copies 255 bytes and puts 0 at index 255. A null or empty string
        /// writes only 0 at index 0, and a null or empty buffer is left untouched. Truncation
        /// counts bytes, so a multi-byte character can be cut in half.
        /// </summary>
        internal static void StringToUtf8(string inString, byte[] outUtf8)
        {
            int length = 0;

            if (outUtf8 == null || outUtf8.Length < 1)
            {
                return;
            }

            if (!string.IsNullOrEmpty(inString))
            {
                byte[] stringUtf8 = (new System.Text.UTF8Encoding()).GetBytes(inString);
                length = Math.Min(stringUtf8.Length, outUtf8.Length - 1);
                Array.Copy(stringUtf8, outUtf8, length);
            }

            outUtf8[length] = 0;
        }

        /// <summary>
        /// Decodes up to the first 0 byte, or the whole array if there is none; null gives an empty
        /// string.
        /// </summary>
        internal static string Utf8ToString(byte[] utf8String)
        {
            string result = string.Empty;
            if (utf8String != null)
            {
                int length = 0;
                while (length < utf8String.Length && utf8String[length] != 0)
                {
                    length ++ ;
                }
                result = (new System.Text.UTF8Encoding()).GetString(utf8String, 0, length);
            }
            return result;
        }

        /// <summary>
        /// Returns the interface index of the adapter whose MAC matches the network configuration,
        /// preferring IPv4 over IPv6. It returns 0 when the configuration is null, when
        /// WebPageDataCdfVersion.Major is 4 or more, or when no adapter matches.
        /// </summary>
        internal int GetAdapterIndex()
        {
            if ((m_networkConfig != null)&&(LxiRequiredSupport.WebPageDataCdfVersion.Major<4))
            {
                m_networkConfig.Retrieve();
                // Check each network interface to see if it's the one we're using.
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // This is an exact string comparison. PhysicalAddress.ToString gives uppercase
                    // hex with no separators, so MacAddress must use that form to match.
                    if (nic.GetPhysicalAddress().ToString() == m_networkConfig.MacAddress)
                    {
                        IPInterfaceProperties properties = nic.GetIPProperties();
                        if (properties.GetIPv4Properties() != null)
                        {
                            return properties.GetIPv4Properties().Index;
                        }
                        else if (properties.GetIPv6Properties() != null)
                        {
                            return properties.GetIPv6Properties().Index;
                        }

                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Sets the announce switches, pushes the names and device data, and sets the adapter
        /// index, all between mDnsLockPersistence and mDnsUnlockPersistence. The finally block
        /// unlocks even if a step throws, and the exception then passes to the caller. Otherwise
        /// the method returns NoError.
        /// </summary>
        internal virtual LxiMdnsError RegisterLxiServicesAsync(MdnsServiceTypes serviceTypes)
        {
            // One 256-byte buffer is reused for every string. Each StringToUtf8 call writes a new
            // terminator, so leftover bytes from a longer earlier string sit after it.
            byte[] utf8String = new byte[256];

            try
            {
                NativeMethods.mDnsLockPersistence();

                SetAllLxiServiceAnnouncements(serviceTypes);

                // Service names go through Punycode.ToAscii before encoding, while the vendor,
                // model, serial and firmware strings are encoded as they are.
                StringToUtf8(Keysight.Ccl.Api.SystemManagement.Punycode.ToAscii(this.DesiredServiceName), utf8String);
                NativeMethods.mDnsSetPreferredServiceName(utf8String);

                StringToUtf8(Keysight.Ccl.Api.SystemManagement.Punycode.ToAscii(this.ResolvedServiceName), utf8String);
                NativeMethods.mDnsSetResolvedServiceName(utf8String);

                StringToUtf8(m_venderName, utf8String);
                NativeMethods.mDnsSetVenderName(utf8String);

                StringToUtf8(LxiDataManager.Instance.ModelName, utf8String);
                NativeMethods.mDnsSetModelName(utf8String);

                StringToUtf8(LxiDataManager.Instance.SerialNumber, utf8String);
                NativeMethods.mDnsSetSerialNumber(utf8String);

                StringToUtf8(LxiDataManager.Instance.FirmwareRevision, utf8String);
                NativeMethods.mDnsSetFirmwareRevision(utf8String);

                NativeMethods.mDnsSetAdapterIndex(GetAdapterIndex());
            }
            finally
            {
                NativeMethods.mDnsUnlockPersistence();
            }

            return LxiMdnsError.NoError;
        }

        internal void UnregisterLxiServices()
        {
            // Only stores None in the data manager flags; this method changes no native announce
            // switch.
            this.ServiceTypes = MdnsServiceTypes.None;
        }

        internal static void ProcessRegistrationError(LxiMdnsError error, string action)
        {
            // Writes an Error entry under EventId.Mdns that combines the action text with the
            // error's enum name.
            EventLogHelper.WriteEntry("Error occured during "
                                        + action + ".  "
                                        + error.ToString(),
                                        EventLogEntryType.Error, EventId.Mdns);
        }

        public virtual int ScpiTelnetPortNumber
        {
            get { return LxiDataManager.Instance.ScpiTelnetPort; }
            set { LxiDataManager.Instance.ScpiTelnetPort = value; }
        }

        public virtual int HISlipPortNumber
        {
            get { return LxiDataManager.Instance.HislipPort; }
            set
            {
                LxiDataManager.Instance.HislipPort = value;
            }
        }

        public virtual MdnsServiceTypes ServiceTypes
        {
            get { return LxiDataManager.Instance.MdnsServiceTypes; }
            internal set { LxiDataManager.Instance.MdnsServiceTypes = value; }
        }

        public virtual bool MdnsEnabled
        {
            get
            {
                return LxiDataManager.Instance.MdnsEnabled;
            }
            set
            {
                LxiDataManager.Instance.MdnsEnabled = value;
            }
        }

        public virtual string ResolvedHostName
        {
            get
            {
                return LxiDataManager.Instance.HostNameMdnsResolved;
            }
            internal set
            {
                LxiDataManager.Instance.HostNameMdnsResolved = value;
            }
        }

        /// <summary>
        /// Resolved Lan service name based on the current conditions.
        /// </summary>
        public virtual string ResolvedServiceName
        {
            get
            {
                return LxiDataManager.Instance.ServiceNameMdnsResolved;
            }
            internal set
            {
                LxiDataManager.Instance.ServiceNameMdnsResolved = value;
            }
        }

        /// <summary>
        /// Host name the user wants to use with their host device.
        /// </summary>
        public string DesiredHostName
        {
            get
            {
                return LxiDataManager.Instance.HostName;
            }
            internal set
            {
                // This property is non-virtual, but a change also assigns the virtual
                // ResolvedHostName. In MdnsMediator, every host name change therefore raises
                // MdnsHostNameChanged when the resolved name differs.
                if (LxiDataManager.Instance.HostName != value)
                {
                    LxiDataManager.Instance.HostName = value;
                    ResolvedHostName = value;
                }
            }
        }

        private void RetrieveNetworkConfig()
        {
            // On failure the error is only logged, and callers continue with whatever the
            // configuration object holds.
            if (!m_networkConfig.Retrieve())
            {
                // We assume this method is called internally by the LXI provider DLL, 
                // so if the LAN card is disabled, it should show in the event log.
                EventLogHelper.WriteEntry(
                    "Unable to retrieve the network configuration.  One possible reason may be that the LAN card is disabled.",
                    EventLogEntryType.Error, EventId.Mdns);
            }
        }

        /// <summary>
        /// The desired Lan service name.
        /// </summary>
        public virtual string DesiredServiceName
        {
            get
            {
                return LxiDataManager.Instance.Description;
            }
            set
            {
                // Unlike DesiredHostName, this base setter leaves the resolved name alone;
                // MdnsMediator's override adds that copy.
                LxiDataManager.Instance.Description = value;
            }
        }

        internal NetworkConfiguration NetworkConfig
        {
            get { return m_networkConfig; }
        }

        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization after Dispose(true) keeps the finalizer from calling
            // Dispose(false) later.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
        #endregion

        ~MdnsMediatorBase()
        {
            // Runs only if Dispose was never called, and passes false so that overrides skip their
            // managed cleanup.
            Dispose(false);
        }
    }
}
