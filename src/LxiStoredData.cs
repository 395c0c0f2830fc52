/*
 * Keeps an instrument's identity, LXI, network and password settings in one XML document that is
 * cached in memory and mirrored to LxiData.xml under the common application data folder. The first
 * read or write of any data property calls RetrieveLxiStoredData, which loads the file under a
 * global named mutex or, when the file is missing or unreadable, builds and saves a default
 * document. Getters read one child of the LxiData root through a typed GetXMLValue overload, which
 * writes the default back into the cached document when the element is missing or unparsable.
 * Setters compare first, then call SetXMLValue, which saves the whole document through
 * AutoStoreLxiStoredData unless the calling thread has turned AutoSave off. Passwords are kept as
 * salted SHA-256 hex hashes, and a nested Cryptography class encrypts and decrypts strings with a
 * password-derived key.
 */
namespace Keysight.Ccl.Api.Lxi
{
    using System;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Security.AccessControl;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Xml;
    using System.Xml.Linq;
    using Keysight.Ccl.Api.Portability;

    /// <summary>
    /// All state is static, so every caller in the process shares one cached document, one load
    /// flag and one file path; only the autosave switch is kept per thread.
    /// </summary>
    internal static class LxiStoredData
    {
        // The mutex, lxiMutex, global named mutex is used to synchronize LxiStoredData to LxiData.xml files access.

        private static string lxiStoredDataFilePath;
        /// <summary>
        /// Set to true only at the end of a successful RetrieveLxiStoredData; once it is true, the
        /// properties keep using the cached document and reread the file only when Refresh is
        /// called.
        /// </summary>
        private static bool retrieved;
        /// <summary>
        /// Set only when the default document is created on a Win32NT platform; the next
        /// SafeXmlSave applies the file access rules and clears it, so the rules are set at most
        /// once per created file.
        /// </summary>
        private static bool ChangePermissions = false;
        /// <summary>
        /// Created lazily by InitializeLxiDataAccess; its null check also tells that method whether
        /// the folder and file path have already been set up.
        /// </summary>
        private static Mutex lxiMutex;
        /// <summary>
        /// Replaced as a whole by SafeXmlLoad, so any XElement taken from an earlier document no
        /// longer belongs to the one being saved.
        /// </summary>
        private static XDocument xdoc;
        // Per thread: a change callback that turns autosave off leaves the saves of other threads alone.
        [ThreadStatic]
        private static bool autoSaveOff;

        // XML tags
        private const string XmlTagLxiData = "LxiData";
        /// <summary>
        /// Each tag below names a direct child of the LxiData root, except the Device, Description,
        /// Name and Comment tags, which sit one or two levels deeper; SetElementValue creates a
        /// root child on first write.
        /// </summary>
        private const string XmlTagModelName = "ModelName";
        private const string XmlTagSerialNumber = "SerialNumber";
        private const string XmlTagManufacturer = "Manufacturer";
        private const string XmlTagPasswordCheckingEnabled = "PasswordCheckingEnabled";
        private const string XmlTagPasswordCheckingEnabledDefault = "PasswordCheckingEnabledDefault";
        private const string XmlTagPasswordHash = "PasswordHash";
        private const string XmlTagPasswordSalt = "PasswordSalt";
        private const string XmlTagPasswordHashDefault = "PasswordHashDefault";
        private const string XmlTagPasswordSaltDefault = "PasswordSaltDefault";
        private const string XmlTagUsbModelCode = "UsbModelCode";
        private const string XmlTagDriverUrl = "DriverUrl";
        private const string XmlTagDescription = "Description";
        private const string XmlTagServiceNameMdnsResolved = "ServiceNameMdnsResolved";
        private const string XmlTagHostName = "HostName";
        private const string XmlTagHostNameDnsVerified = "HostNameDnsVerified";
        private const string XmlTagHostNameMdnsResolved = "HostNameMdnsResolved";
        private const string XmlTagExtension = "Extension";
        private const string XmlTagMdnsEnabled = "MdnsEnabled";
        private const string XmlTagFirmwareRevision = "FirmwareRevision";
        private const string XmlTagConnectedDevices = "ConnectedDevices";
        private const string XmlTagConnectedDevice = "Device";
        private const string XmlTagGpibAddress = "GpibAddress";
        private const string XmlTagInstrumentType = "InstrumentType";
        private const string XmlTagIsInstrument = "IsInstrument";
        private const string XmlTagIsLxiCompliant = "IsLxiCompliant";
        private const string XmlTagLxiClass = "LxiClass";
        private const string XmlTagLxiExtensions = "LxiExtensions";
        private const string XmlTagLxiVersion = "LxiVersion";
        private const string XmlTagScpiSocketPort = "ScpiSocketPort";
        private const string XmlTagScpiTelnetPort = "ScpiTelnetPort";
        private const string XmlTagHiSlipPort = "HiSlipPort";
        private const string XmlTagSupportsAutoMdix = "SupportsAutoMdix";
        private const string XmlTagSupportsGpib = "SupportsGpib";
        private const string XmlTagSupportsScpi = "SupportsScpi";
        private const string XmlTagSupportsUsb = "SupportsUsb";
        private const string XmlTagLxiVersionNumber = "LxiVersionNumber";
        private const string XmlTagWebpageCclVersionNumber = "WebpageCclVersionNumber";
        private const string XmlTagSoftwareModuleDescriptions = "SoftwareModuleDescriptions";
        /// <summary>
        /// Shares its text with XmlTagDescription, but lookups never mix them up: the root's own
        /// Description is found with root.Element, while module descriptions are only searched
        /// under the SoftwareModuleDescriptions element.
        /// </summary>
        private const string XmlTagSoftwareModuleDescription = "Description";
        private const string XmlTagSoftwareModuleDescriptionName = "Name";
        private const string XmlTagSoftwareModuleDescriptionComment = "Comment";
        /// <summary>
        /// The element with this tag holds only the true/false flag read by SaveStaticIpProperties;
        /// the five static address values are stored as separate siblings under their own tags.
        /// </summary>
        private const string XmlTagSaveStaticIpProperties = "StaticIPSettings";
        private const string XmlTagStaticIPAddress = "StaticIPAddress";
        private const string XmlTagStaticSubnetMask = "StaticSubnetMask";
        private const string XmlTagStaticGateway = "StaticGateway";
        private const string XmlTagStaticDnsServer1 = "StaticDnsServer1";
        private const string XmlTagStaticDnsServer2 = "StaticDnsServer2";

        // Default values
        private const string DefModelName = "Unknown";
        /// <summary>
        /// These values serve two purposes: RetrieveLxiStoredData writes them into a newly built
        /// document, and GetXMLValue returns them and writes them back whenever a stored element is
        /// missing or cannot be parsed.
        /// </summary>
        private const string DefSerialNumber = "AA00000000";
        private const string DefManufacturer = "Keysight";
        private const bool DefPasswordCheckingEnabled = true;
        /// <summary>
        /// Hashed with a fresh salt when the default document is built and when the PasswordHash or
        /// PasswordHashDefault getter finds no stored hash.
        /// </summary>
        private const string DefPassword = "Keysight";
        private const int DefUsbModelCode = 0;
        private const string DefDriverUrl = "http://www.keysight.com/find/drivers";
        /// <summary>
        /// An empty default still produces an element, so a read returns string.Empty rather than a
        /// missing value.
        /// </summary>
        private const string DefDescription = ""; // optional only IO.Description needed
        private const string DefServiceNameMdnsResolved = ""; //optional only mDNS needed
        private const string DefHostName = "K-Instr0000";
        private const string DefHostNameDnsVerified = ""; //optional only VXI-11 needed
        private const string DefHostNameMdnsResolved = ""; //optional only mDNS needed
        private const string DefExtension = ""; // optional lxi only needed
        private const bool DefMdnsEnabled = true; // mdns enabled at factory.
        private const string DefFirmwareRevision = "0.0";
        private const string DefConnectedDevices = ""; // optional
        /// <summary>
        /// Used only as the fallback when the GpibAddress element is missing or not an integer; no
        /// range is enforced anywhere in this class.
        /// </summary>
        private const int DefGpibAddress = 19;
        private const string DefInstrumentType = "Unknown Instrument";
        private const bool DefIsInstrument = false;
        private const bool DefIsLxiCompliant = true;
        private const string DefLxiClass = "C";
        private const string DefLxiExtensions = "LXI HiSLIP, LXI IPv6, LXI VXI-11";
        private const string DefLxiVersion = "1.5 LXI Core 2016";
        /// <summary>
        /// The three port defaults are stored as invariant decimal text and read back with
        /// int.Parse.
        /// </summary>
        private const int DefScpiSocketPort = 5025;
        private const int DefScpiTelnetPort = 5024;
        private const int DefHislipPort = 4880;
        private const bool DefSupportsAutoMdix = true;
        private const bool DefSupportsGpib = true;
        private const bool DefSupportsScpi = true;
        private const bool DefSupportsUsb = true;
        private const string DefIviSoftwareModuleDescriptions = "";
        /// <summary>
        /// The two version numbers are doubles and are parsed with the invariant culture, so "1.4"
        /// reads the same on every system locale.
        /// </summary>
        private const double DefLxiVersionNumber = 1.4;
        private const double DefWebpageCclVersionNumber = 5.0;
        private const bool DefSaveStaticIpProperties = false;
        private const string DefStaticIPAddress = "";
        private const string DefStaticSubnetMask = "";
        private const string DefStaticGateway = "";
        private const string DefStaticDnsServer1 = "";
        private const string DefStaticDnsServer2 = "";

        private const string LxiCryptoPassword = "CRYPTO_PASSWORD_PLACEHOLDER";

        // Property accessor definitions
        internal static Collection<IviSoftwareModuleDescription> IviSoftwareModuleDescriptions
        {
            // A new collection is built on every call, so adding to or removing from the returned
            // collection changes nothing stored; UpdateIviSoftwareModuleDescriptions must be
            // called to persist changes.
            get
            {
                // Created before the try, so an exception part way through still returns the
                // entries gathered up to that point.
                Collection<IviSoftwareModuleDescription> collection = new Collection<IviSoftwareModuleDescription>();
                try
                {
                    if (!retrieved)
                    {
                        RetrieveLxiStoredData();
                    }

                    // When the root element is missing, the chained Element call throws a
                    // NullReferenceException, which the catch below turns into an empty result.
                    XElement iviSoftwareModuleDescriptions = xdoc.Element(XmlTagLxiData).Element(XmlTagSoftwareModuleDescriptions);
                    if (iviSoftwareModuleDescriptions != null)
                    {
                        foreach (XElement element in iviSoftwareModuleDescriptions.Elements(XmlTagSoftwareModuleDescription))
                        {
                            // Name is mandatory; when no comment is stored an empty comment is returned.
                            if (element.Element(XmlTagSoftwareModuleDescriptionComment) != null)
                            {
                                // A Description element without a Name child throws at this point;
                                // for stored entries A, one with no Name, and C, the result holds
                                // only A.
                                collection.Add(new IviSoftwareModuleDescription(element.Element(XmlTagSoftwareModuleDescriptionName).Value, element.Element(XmlTagSoftwareModuleDescriptionComment).Value));
                            }
                            else
                            {
                                // A stored entry without a Comment element reads back with
                                // string.Empty, so a null comment written by the update method
                                // comes back as an empty string.
                                collection.Add(new IviSoftwareModuleDescription(element.Element(XmlTagSoftwareModuleDescriptionName).Value, string.Empty));
                            }
                        }
                    }
                }
                catch (NullReferenceException)
                {
                }

                // Never null: missing sections and malformed entries yield an empty or shortened
                // collection.
                return collection;
            }
        }

        /// <summary>
        /// This getter and setter pair is the pattern for every scalar property below: load on
        /// first use, read through GetXMLValue with the property's default, and write only when the
        /// value differs.
        /// </summary>
        internal static string ModelName
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // A missing ModelName element is filled with the default in the cached document
                // but not saved; it reaches the file only with the next save triggered by any
                // property.
                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagModelName, LxiStoredData.DefModelName);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // The comparison skips the file write when nothing changes; it can also insert the
                // default element first, and that insertion is saved together with the new value.
                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagModelName, LxiStoredData.DefModelName) != value)
                {
                    // SetElementValue removes the element when value is null, so assigning null
                    // deletes it and the next read puts the default back.
                    LxiStoredData.SetXMLValue(XmlTagModelName, value, true);
                }
            }
        }

        internal static string SerialNumber
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagSerialNumber, LxiStoredData.DefSerialNumber);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagSerialNumber, LxiStoredData.DefSerialNumber) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagSerialNumber, value, true);
                }
            }
        }

        internal static string Manufacturer
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagManufacturer, LxiStoredData.DefManufacturer);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagManufacturer, LxiStoredData.DefManufacturer) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagManufacturer, value, true);
                }
            }
        }

        /// <summary>
        /// Stored as text; the default document writes "True" through ToString, while
        /// SetElementValue writes "false" or "true", and bool.Parse accepts both spellings.
        /// </summary>
        internal static bool PasswordCheckingEnabled
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // Any text other than a true or false spelling, for example "yes", returns the
                // default and replaces the stored text with it.
                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagPasswordCheckingEnabled, LxiStoredData.DefPasswordCheckingEnabled);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagPasswordCheckingEnabled, LxiStoredData.DefPasswordCheckingEnabled) != value)
                {
                    // Only the checking flag changes; the hash and salt are left as they are.
                    LxiStoredData.SetXMLValue(XmlTagPasswordCheckingEnabled, value, true);
                }
            }
        }

        internal static bool PasswordCheckingEnabledDefault
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // Read with the same default as the live flag, so both start out identical in a
                // newly built document.
                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagPasswordCheckingEnabledDefault, LxiStoredData.DefPasswordCheckingEnabled);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagPasswordCheckingEnabledDefault, LxiStoredData.DefPasswordCheckingEnabled) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagPasswordCheckingEnabledDefault, value, true);
                }
            }
        }

        /// <summary>
        /// Holds the uppercase hex SHA-256 of "salt:password" produced by ComputePasswordHash; it
        /// is only meaningful together with PasswordSalt.
        /// </summary>
        internal static string PasswordHash
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // The empty default means a missing element is first inserted as empty, which the
                // check below then treats as no hash.
                string hash = GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagPasswordHash, string.Empty);
                // With no stored hash, a new salt and the hash of DefPassword are written as a
                // pair, replacing any stored salt so the two still match.
                if (string.IsNullOrEmpty(hash))
                {
                    // If role based user management registry entries do not exists, create them now.
                    // This allows us to seamlessly migrate from instruments that only contain the Admin password setup by USB to ones that do.
                    string salt = GenerateSalt();

                    hash = ComputePasswordHash(LxiStoredData.DefPassword, salt);
                    // The hash is written without saving and the salt with saving, so both reach
                    // the file in one write; reversing the flags would save a hash whose salt
                    // exists only in memory.
                    SetXMLValue(XmlTagPasswordHash, hash, false);
                    SetXMLValue(XmlTagPasswordSalt, salt, true);
                }

                return hash;
            }

            // Assigning a hash leaves PasswordSalt unchanged; SetPassword sets both in the right
            // order.
            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagPasswordHash, string.Empty) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagPasswordHash, value, true);
                }
            }
        }

        internal static string PasswordSalt
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // An empty salt makes VerifyPassword fail for every password until a salt is
                // stored.
                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagPasswordSalt, string.Empty);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // Changing only the salt makes the stored hash stop matching any password,
                // including the current one.
                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagPasswordSalt, string.Empty) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagPasswordSalt, value, true);
                }
            }
        }

        internal static string PasswordHashDefault
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // Same migration as PasswordHash, but for the Default pair, which is independent
                // of the live hash and salt once either one changes.
                string hash = GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagPasswordHashDefault, string.Empty);
                if (string.IsNullOrEmpty(hash))
                {
                    // If role based user management registry entries do not exists, create them now.
                    // This allows us to seamlessly migrate from instruments that only contain the Admin password setup by USB to ones that do.
                    string salt = GenerateSalt();

                    hash = ComputePasswordHash(LxiStoredData.DefPassword, salt);
                    // The hash goes in without saving and the Default salt is saved with it in the
                    // same write.
                    SetXMLValue(XmlTagPasswordHashDefault, hash, false);
                    SetXMLValue(XmlTagPasswordSaltDefault, salt, true);
                }

                return hash;
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagPasswordHashDefault, string.Empty) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagPasswordHashDefault, value, true);
                }
            }
        }

        internal static string PasswordSaltDefault
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // Returns string.Empty when nothing is stored; unlike PasswordHashDefault, this
                // getter never creates a value.
                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagPasswordSaltDefault, string.Empty);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagPasswordSaltDefault, string.Empty) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagPasswordSaltDefault, value, true);
                }
            }
        }

        /// <summary>
        /// Parsed with int.Parse; text such as "12a" falls back to the default, while a number too
        /// large for int throws out of the getter, as GetXMLValue(int) explains.
        /// </summary>
        internal static int UsbModelCode
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // The default is 0, the same value written into a newly built document.
                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagUsbModelCode, LxiStoredData.DefUsbModelCode);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagUsbModelCode, LxiStoredData.DefUsbModelCode) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagUsbModelCode, value, true);
                }
            }
        }

        /// <summary>
        /// Always returns an absolute Uri: the stored text if it parses as one, otherwise the
        /// default driver URL.
        /// </summary>
        internal static Uri DriverUrl
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // An invalid stored URL falls back to the default driver URL.
                Uri uri;
                // A missing element is first filled with the default URL text, so the parse below
                // succeeds.
                string urlString = GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagDriverUrl, LxiStoredData.DefDriverUrl);
                try
                {
                    // An empty or relative string such as "drivers" throws UriFormatException here
                    // and lands in the fallback.
                    uri = new Uri(urlString, UriKind.Absolute);
                }
                catch (UriFormatException)
                {
                    // The stored text is not corrected; every read of a bad value repeats the
                    // parse and fallback.
                    uri = new Uri(LxiStoredData.DefDriverUrl, UriKind.Absolute);
                }

                return uri;
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // No URL stores an empty one, which reads back as the default.
                string uriString = value == null ? string.Empty : value.ToString();
                // The stored text is compared with Uri.ToString, so the write happens only when
                // the string form differs.
                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagDriverUrl, LxiStoredData.DefDriverUrl) != uriString)
                {
                    // A null Uri stores an empty string, which the getter turns into the default
                    // URL because an empty string is not an absolute URI.
                    LxiStoredData.SetXMLValue(XmlTagDriverUrl, uriString, true);
                }
            }
        }

        internal static string Description
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // The default is empty, so a newly built document and a missing element both read
                // as string.Empty.
                return GetXMLValue(xdoc.Element(XmlTagLxiData), XmlTagDescription, LxiStoredData.DefDescription);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagDescription, LxiStoredData.DefDescription) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagDescription, value, true);
                }
            }
        }

        ////IO.ServiceNameMdnsResolved Property (LxiConfiguration, LxiDescription)
        ////Returns the mDNS service instance name if the service has been discovered and resolved.
        ////An empty string means that the mDNS service instance name has not been resolved.
        internal static string ServiceNameMdnsResolved
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // Empty means the mDNS service name has not been resolved; the setter stores any
                // text, including empty, unchanged.
                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagServiceNameMdnsResolved, LxiStoredData.DefServiceNameMdnsResolved);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagServiceNameMdnsResolved, LxiStoredData.DefServiceNameMdnsResolved) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagServiceNameMdnsResolved, value, true);
                }
            }
        }

        ////IO.HostName Property (LxiConfiguration, LxiDescription)
        ////Returns the LXI hostname.
        internal static string HostName
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // ConstructDefaultHostName only builds a hostname string; it is stored only when a
                // caller assigns the result here.
                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagHostName, LxiStoredData.DefHostName);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagHostName, LxiStoredData.DefHostName) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagHostName, value, true);
                }
            }
        }

        ////IO.HostNameDnsVerified Property (LxiConfiguration, LxiDescription)
        ////Returns the LXI hostname that has been verified through DNS.
        ////An empty string means that the device Hostname has not been verified by DNS.
        internal static string HostNameDnsVerified
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // This tag is not written into the default document, so its first read inserts an
                // empty element without saving it.
                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagHostNameDnsVerified, LxiStoredData.DefHostNameDnsVerified);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagHostNameDnsVerified, LxiStoredData.DefHostNameDnsVerified) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagHostNameDnsVerified, value, true);
                }
            }
        }

        ////IO.HostNameMdnsResolved Property (LxiConfiguration, LxiDescription)
        ////Returns the LXI hostname that has been discovered and resolved via mDNS.
        internal static string HostNameMdnsResolved
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // Like the other resolved names, an empty string stands for not resolved and is
                // also the fallback for a missing element.
                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagHostNameMdnsResolved, LxiStoredData.DefHostNameMdnsResolved);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagHostNameMdnsResolved, LxiStoredData.DefHostNameMdnsResolved) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagHostNameMdnsResolved, value, true);
                }
            }
        }

        ////IO.Extension Property (LxiConfiguration, LxiDescription)
        ////Gets the LxiConfiguration Extension value.
        internal static string Extension
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagExtension, LxiStoredData.DefExtension);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagExtension, LxiStoredData.DefExtension) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagExtension, value, true);
                }
            }
        }

        ////IO.MdnsEnabled Property (LxiConfiguration, LxiDescription)
        ////Determines whether multicast DNS (mDNS) has been enabled or disabled.
        ////Whether mDNS is enabled (True) or disabled (False).
        internal static bool MdnsEnabled
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // A newly built document stores "True", and any unparsable text falls back to
                // enabled.
                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagMdnsEnabled, LxiStoredData.DefMdnsEnabled);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagMdnsEnabled, LxiStoredData.DefMdnsEnabled) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagMdnsEnabled, value, true);
                }
            }
        }

        internal static string FirmwareRevision
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // Kept as free text; no version format is parsed or checked.
                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagFirmwareRevision, LxiStoredData.DefFirmwareRevision);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagFirmwareRevision, LxiStoredData.DefFirmwareRevision) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagFirmwareRevision, value, true);
                }
            }
        }

        /// <summary>
        /// The list is read only through this getter and written only through
        /// UpdateConnectedDevices, which replaces the whole section.
        /// </summary>
        internal static Collection<Uri> ConnectedDevices
        {
            get
            {
                // Built fresh on each call; changing it does not change the stored list.
                Collection<Uri> collection = new Collection<Uri>();
                try
                {
                    if (!retrieved)
                    {
                        RetrieveLxiStoredData();
                    }

                    // The ConnectedDevices section is not part of the default document, so a new
                    // file yields an empty collection.
                    XElement connectedDevices = xdoc.Element(XmlTagLxiData).Element(XmlTagConnectedDevices);
                    if (connectedDevices != null)
                    {
                        foreach (XElement element in connectedDevices.Elements(XmlTagConnectedDevice))
                        {
                            // Uri(string) needs an absolute URI, so an entry such as "Unknown"
                            // throws and stops the loop; for a valid entry followed by "Unknown",
                            // only the first is returned.
                            Uri uri = new Uri(element.Value);
                            collection.Add(uri);
                        }
                    }
                }
                catch (UriFormatException)
                {
                    // The element is empty or contains Unknown device or cannot be determined,
                    // Eat this exception and return the default with no entries.
                }

                // Unlike the module descriptions getter, only UriFormatException is caught here.
                return collection;
            }
        }

        internal static int GpibAddress
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // Stored and read as a plain int; no GPIB address range is applied when reading or
                // writing.
                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagGpibAddress, LxiStoredData.DefGpibAddress);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagGpibAddress, LxiStoredData.DefGpibAddress) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagGpibAddress, value, true);
                }
            }
        }

        internal static string InstrumentType
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // Free text with a fixed default; no list of allowed instrument types is checked.
                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagInstrumentType, LxiStoredData.DefInstrumentType);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagInstrumentType, LxiStoredData.DefInstrumentType) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagInstrumentType, value, true);
                }
            }
        }

        ////Facilitate LXI Complianace and Identifications of the Device Class
        internal static bool IsInstrument
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // Defaults to false, unlike IsLxiCompliant, which defaults to true.
                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagIsInstrument, LxiStoredData.DefIsInstrument);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagIsInstrument, LxiStoredData.DefIsInstrument) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagIsInstrument, value, true);
                }
            }
        }

        internal static bool IsLxiCompliant
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagIsLxiCompliant, LxiStoredData.DefIsLxiCompliant);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagIsLxiCompliant, LxiStoredData.DefIsLxiCompliant) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagIsLxiCompliant, value, true);
                }
            }
        }

        internal static string LxiClass
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // Stored as free text; values other than the default class letter are not
                // rejected.
                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagLxiClass, LxiStoredData.DefLxiClass);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagLxiClass, LxiStoredData.DefLxiClass) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagLxiClass, value, true);
                }
            }
        }

        internal static string LxiExtensions
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagLxiExtensions, LxiStoredData.DefLxiExtensions);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagLxiExtensions, LxiStoredData.DefLxiExtensions) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagLxiExtensions, value, true);
                }
            }
        }

        internal static string LxiVersion
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagLxiVersion, LxiStoredData.DefLxiVersion);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagLxiVersion, LxiStoredData.DefLxiVersion) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagLxiVersion, value, true);
                }
            }
        }

        internal static int HislipPort
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // Ports are stored as int without any range check, so 0 or 70000 is kept as given.
                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagHiSlipPort, LxiStoredData.DefHislipPort);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagHiSlipPort, LxiStoredData.DefHislipPort) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagHiSlipPort, value, true);
                }
            }
        }

        internal static int ScpiSocketPort
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // A non-numeric stored port falls back to the default and the default is written
                // back into the cached document.
                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagScpiSocketPort, LxiStoredData.DefScpiSocketPort);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagScpiSocketPort, LxiStoredData.DefScpiSocketPort) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagScpiSocketPort, value, true);
                }
            }
        }

        internal static int ScpiTelnetPort
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagScpiTelnetPort, LxiStoredData.DefScpiTelnetPort);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagScpiTelnetPort, LxiStoredData.DefScpiTelnetPort) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagScpiTelnetPort, value, true);
                }
            }
        }

        internal static bool SupportsAutoMdix
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // The four Supports flags share one rule: true unless the stored text parses as
                // false, with unparsable text replaced by the default.
                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagSupportsAutoMdix, LxiStoredData.DefSupportsAutoMdix);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagSupportsAutoMdix, LxiStoredData.DefSupportsAutoMdix) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagSupportsAutoMdix, value, true);
                }
            }
        }

        internal static bool SupportsGpib
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagSupportsGpib, LxiStoredData.DefSupportsGpib);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagSupportsGpib, LxiStoredData.DefSupportsGpib) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagSupportsGpib, value, true);
                }
            }
        }

        internal static bool SupportsScpi
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagSupportsScpi, LxiStoredData.DefSupportsScpi);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagSupportsScpi, LxiStoredData.DefSupportsScpi) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagSupportsScpi, value, true);
                }
            }
        }

        internal static bool SupportsUsb
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagSupportsUsb, LxiStoredData.DefSupportsUsb);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagSupportsUsb, LxiStoredData.DefSupportsUsb) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagSupportsUsb, value, true);
                }
            }
        }

        internal static double LxiVersionNumber
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // Parsed with InvariantCulture, and SetElementValue writes doubles in the same
                // culture-independent form, so values round-trip on any locale.
                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagLxiVersionNumber, LxiStoredData.DefLxiVersionNumber);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagLxiVersionNumber, LxiStoredData.DefLxiVersionNumber) != value)
                {
                    // The != test compares doubles exactly, so only a bit-for-bit different value
                    // causes a write.
                    LxiStoredData.SetXMLValue(XmlTagLxiVersionNumber, value, true);
                }
            }
        }

        internal static double WebpageCclVersionNumber
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagWebpageCclVersionNumber, LxiStoredData.DefWebpageCclVersionNumber);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagWebpageCclVersionNumber, LxiStoredData.DefWebpageCclVersionNumber) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagWebpageCclVersionNumber, value, true);
                }
            }
        }

        ////IO.SaveStaticIpProperties Property (LxiConfiguration, LxiDescription)
        ////Determines whether to save static IP Settings
        internal static bool SaveStaticIpProperties
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // The default document stores "False" under the StaticIPSettings tag; the static
                // address fields themselves are missing until first read or set.
                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagSaveStaticIpProperties, LxiStoredData.DefSaveStaticIpProperties);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagSaveStaticIpProperties, LxiStoredData.DefSaveStaticIpProperties) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagSaveStaticIpProperties, value, true);
                }
            }
        }

        ////IO.StaticIPAddress Property (LxiConfiguration, LxiDescription)
        ////The saved static IP address
        internal static string StaticIPAddress
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // Stored as plain text with no IP address validation; an empty string means
                // nothing is saved.
                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagStaticIPAddress, LxiStoredData.DefStaticIPAddress);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagStaticIPAddress, LxiStoredData.DefStaticIPAddress) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagStaticIPAddress, value, true);
                }
            }
        }

        ////IO.StaticSubnetMask Property (LxiConfiguration, LxiDescription)
        ////The saved static subnet mask
        internal static string StaticSubnetMask
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagStaticSubnetMask, LxiStoredData.DefStaticSubnetMask);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagStaticSubnetMask, LxiStoredData.DefStaticSubnetMask) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagStaticSubnetMask, value, true);
                }
            }
        }

        ////IO.StaticGateway Property (LxiConfiguration, LxiDescription)
        ////The saved static IP gateway
        internal static string StaticGateway
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagStaticGateway, LxiStoredData.DefStaticGateway);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagStaticGateway, LxiStoredData.DefStaticGateway) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagStaticGateway, value, true);
                }
            }
        }

        ////IO.StaticDnsServer1 Property (LxiConfiguration, LxiDescription)
        ////The saved static DNS Server 1
        internal static string StaticDnsServer1
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagStaticDnsServer1, LxiStoredData.DefStaticDnsServer1);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagStaticDnsServer1, LxiStoredData.DefStaticDnsServer1) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagStaticDnsServer1, value, true);
                }
            }
        }

        ////IO.StaticDnsServer2 Property (LxiConfiguration, LxiDescription)
        ////The saved static DNS Server 2
        internal static string StaticDnsServer2
        {
            get
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // Missing elements for the static settings are filled with empty strings on first
                // read, like the other static fields.
                return GetXMLValue(xdoc.Element(XmlTagLxiData), LxiStoredData.XmlTagStaticDnsServer2, LxiStoredData.DefStaticDnsServer2);
            }

            set
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                if (LxiStoredData.GetXMLValue(xdoc.Element(LxiStoredData.XmlTagLxiData), LxiStoredData.XmlTagStaticDnsServer2, LxiStoredData.DefStaticDnsServer2) != value)
                {
                    LxiStoredData.SetXMLValue(XmlTagStaticDnsServer2, value, true);
                }
            }
        }

        /// <summary>
        /// Per thread, and true by default on each new thread; turning it off makes setters change
        /// only the cached document until Commit is called or it is turned back on and another
        /// setter saves.
        /// </summary>
        internal static bool AutoSave
        {
            get
            {
                // Inverted so that the ThreadStatic field's default of false means autosave is on
                // for every thread without any initialization.
                return !autoSaveOff;
            }

            set
            {
                // Turning autosave back on does not save by itself; pending changes stay in memory
                // until the next Commit or saving setter.
                autoSaveOff = !value;
            }
        }

        /// <summary>
        /// Checks the disk, not the cached document, and does not load anything; it only makes sure
        /// the file path has been set.
        /// </summary>
        internal static bool LxiStoredDataFileExists
        {
            get
            {
                if (!retrieved)
                {
                    // Needed because lxiStoredDataFilePath is null before InitializeLxiDataAccess
                    // runs.
                    InitializeLxiDataAccess();
                }

                // A file that exists but is corrupt still returns true here; RetrieveLxiStoredData
                // finds that out only when SafeXmlLoad fails.
                return File.Exists(lxiStoredDataFilePath);
            }
        }

        // Public Functions

        internal static void Commit()
        {
            // Saves the whole cached document whatever the calling thread's AutoSave setting, and
            // the success result of the save is discarded.
            SafeXmlSave();
        }

        ////  All variables have been cached as a optimization; Refresh reloads them from the file.
        internal static void Refresh()
        {
            // Before the first load, that load reads the file, or makes the default one when there is none.
            if (!retrieved)
            {
                // The first load already reads the current file, so returning here avoids reading
                // it twice.
                RetrieveLxiStoredData();
                return;
            }

            // Makes sure the mutex and path exist before loading.
            InitializeLxiDataAccess();
            // If the file no longer parses, SafeXmlLoad leaves xdoc as it was, so the cached
            // values stay in use; a missing file throws from XDocument.Load.
            SafeXmlLoad();
        }

        /// <summary>
        /// Replaces the stored module descriptions with the given list and saves according to
        /// AutoSave; returns false if a NullReferenceException occurs, for example from a null
        /// entry in the list.
        /// </summary>
        internal static bool UpdateIviSoftwareModuleDescriptions(Collection<IviSoftwareModuleDescription> iviSMDs)
        {
            bool retValue = true;
            try
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // State change purely erases all the values, then replaces them
                // with any defined state changes
                foreach (XElement element in xdoc.Element(XmlTagLxiData).Elements(XmlTagSoftwareModuleDescriptions))
                {
                    // Dropping the old section first makes the update a full replacement rather
                    // than a merge, so entries missing from the new list disappear.
                    element.Remove();
                }

                // Bail out of empty list, storing the emptied list
                if (iviSMDs == null || iviSMDs.Count == 0)
                {
                    // A null or empty list leaves no section at all, which the getter reads as an
                    // empty collection.
                    AutoStoreLxiStoredData();
                    return retValue;
                }

                // Setup the new configuration's elements
                Collection<XElement> collection = new Collection<XElement>();
                XElement element1 = null;
                foreach (IviSoftwareModuleDescription tempIsmd in iviSMDs)
                {
                    // Name is mandatory; the comment element is only written when a comment is defined.
                    if (tempIsmd.Comment == null)
                    {
                        // No Comment element is written for a null comment, and the getter later
                        // returns string.Empty for it; an empty, non-null comment is written as an
                        // empty element.
                        element1 = new XElement(XmlTagSoftwareModuleDescription, new XElement(XmlTagSoftwareModuleDescriptionName, tempIsmd.Name));
                    }
                    else
                    {
                        element1 = new XElement(
                            XmlTagSoftwareModuleDescription,
                            new XElement(XmlTagSoftwareModuleDescriptionName, tempIsmd.Name),
                            new XElement(XmlTagSoftwareModuleDescriptionComment, tempIsmd.Comment));
                    }

                    // The entries keep the order of the input list, and the getter returns them in
                    // that same order.
                    collection.Add(element1);
                }

                // The new section goes at the end of the root; order among root children does not
                // matter because every lookup is by element name.
                xdoc.Element(XmlTagLxiData).Add(new XElement(XmlTagSoftwareModuleDescriptions, collection));

                AutoStoreLxiStoredData();
            }
            catch (NullReferenceException)
            {
                // The caught exception becomes a false return instead of propagating to the
                // caller.
                retValue = false;
            }

            return retValue;
        }

        /// <summary>
        /// Replaces the stored device list in the same way as the module descriptions, storing each
        /// Uri as its ToString text.
        /// </summary>
        internal static bool UpdateConnectedDevices(Collection<Uri> connectedDevices)
        {
            bool retValue = true;
            try
            {
                if (!retrieved)
                {
                    RetrieveLxiStoredData();
                }

                // State change purely erases all the values, then replaces them
                // with any defined state changes
                foreach (XElement element in xdoc.Element(XmlTagLxiData).Elements(XmlTagConnectedDevices))
                {
                    // Removes the old ConnectedDevices section so that the list given here becomes
                    // the whole stored list.
                    element.Remove();
                }

                // Bail out of empty list, storing the emptied list
                if (connectedDevices == null || connectedDevices.Count == 0)
                {
                    // A null or empty argument stores no section and returns true.
                    AutoStoreLxiStoredData();
                    return retValue;
                }

                // Setup the new configuration's elements
                Collection<XElement> collection = new Collection<XElement>();
                XElement element1 = null;
                foreach (Uri tempUri in connectedDevices)
                {
                    // A null Uri in the list throws NullReferenceException here, which makes the
                    // method return false.
                    element1 = new XElement(XmlTagConnectedDevice, tempUri.ToString());
                    collection.Add(element1);
                }

                // Each address becomes one Device element, and the getter parses them back with
                // new Uri in the same order.
                xdoc.Element(XmlTagLxiData).Add(new XElement(XmlTagConnectedDevices, collection));

                AutoStoreLxiStoredData();
            }
            catch (NullReferenceException)
            {
                // The caught exception becomes a false return; nothing is thrown to the caller.
                retValue = false;
            }

            return retValue;
        }

        /// <summary>
        /// Builds "K-" + model + "-" + the last serial digits. For model "34465A" with length 5 and
        /// serial "MY12345678" with 4 digits, the result is "K-34465-5678". The result is not
        /// stored.
        /// </summary>
        internal static string ConstructDefaultHostName(string model, int modelNameLength, string serialNumber, int numberOfSerialDigits)
        {
            ////The default hostname looks like this: K-MODELNUMBER-SERIALNUMBER
            if (string.IsNullOrEmpty(model))
            {
                // Null and empty inputs fall back to the defaults, so the default serial is what
                // gets cut when no serial is given.
                model = LxiStoredData.DefModelName;
            }

            if (string.IsNullOrEmpty(serialNumber))
            {
                serialNumber = LxiStoredData.DefSerialNumber;
            }

            // Only an overlong model is cut, and the event log records a warning; a shorter model
            // is used whole.
            if (model.Length > modelNameLength)
            {
                // Keeps the first modelNameLength characters: "34465A" with length 5 loses only
                // the final "A".
                model = model.Remove(modelNameLength, model.Length - modelNameLength);
                EventLogHelper.WriteEntry("Truncated the model name while creating a new hostname", EventLogEntryType.Warning, EventId.UnknownException);
            }

            // The test uses >=, so a serial exactly numberOfSerialDigits long is used whole.
            if (serialNumber.Length >= numberOfSerialDigits)
            {
                // Takes the rightmost digits: for "MY12345678" and 4 digits, it starts at index 6
                // and gives "5678".
                serialNumber = serialNumber.Substring(serialNumber.Length - numberOfSerialDigits, numberOfSerialDigits);
            }
            else
            {
                EventLogHelper.WriteEntry(
                    string.Format(CultureInfo.CurrentCulture, "ERROR: SerialNumber length less than numSerialDigits, {0}, requested", numberOfSerialDigits),
                    EventLogEntryType.Error,
                    EventId.HostNameGenerationError);
                // A serial shorter than the requested digit count is logged as an error and then
                // throws, so no hostname is returned.
                throw new InvalidOperationException();
            }

            // No characters are checked or removed, so spaces or other characters in the model or
            // serial pass straight into the hostname.
            return "K-" + model + "-" + serialNumber;
        }

        /// <summary>
        /// Hashes the candidate with the stored salt and compares the result with the stored hash;
        /// an empty password or empty salt always fails.
        /// </summary>
        internal static bool VerifyPassword(string password)
        {
            bool validated = false;
            // Reading PasswordSalt and PasswordHash loads the document first if needed, through
            // their getters.
            if (!string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(PasswordSalt))
            {
                // The comparison ignores case because ComputePasswordHash emits uppercase hex
                // while a stored hash might be in lowercase.
                validated = ComputePasswordHash(password, PasswordSalt).Equals(PasswordHash, StringComparison.OrdinalIgnoreCase);
            }

            return validated;
        }

        /// <summary>
        /// Stores a new salt and the matching hash; with AutoSave on, each assignment writes the
        /// file separately.
        /// </summary>
        internal static void SetPassword(string cleartextPassword)
        {
            // The salt must be stored first, because the next line hashes with the value read back
            // from PasswordSalt.
            PasswordSalt = GenerateSalt();
            // A null password formats as empty text, producing the hash of "salt:".
            PasswordHash = ComputePasswordHash(cleartextPassword, PasswordSalt);
        }

        /// <summary>
        /// Returns 64 uppercase hex characters: SHA-256 of the UTF-8 bytes of salt, a colon, then
        /// the password.
        /// </summary>
        internal static string ComputePasswordHash(string password, string salt)
        {
            // The salt comes first with a colon separator; changing this layout would make every
            // stored hash fail to verify.
            string textToHash = string.Format(CultureInfo.InvariantCulture, "{0}:{1}", salt, password);
            byte[] textToHashData = Encoding.UTF8.GetBytes(textToHash);
            // SHA-256 always yields 32 bytes whatever the input length.
            byte[] hashed = SHA256.Create().ComputeHash(textToHashData);

            StringBuilder hashBuilder = new StringBuilder();
            foreach (byte hashByte in hashed)
            {
                // Each byte becomes two uppercase hex digits, for example 10 becomes "0A", so 32
                // bytes give 64 characters.
                hashBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0:X2}", hashByte);
            }

            // The result is compared in VerifyPassword and written into the document through the
            // password properties.
            return hashBuilder.ToString();
        }

        /// <summary>
        /// Blocks until the global mutex is owned, counting an abandoned mutex as acquired;
        /// SafeXmlSave and SafeXmlLoad ignore the returned value.
        /// </summary>
        private static bool SafeWaitOne()
        {
            bool lockAcquired = false;
            try
            {
                // WaitOne with no timeout waits indefinitely for the other holder to release.
                lockAcquired = lxiMutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
                ////  means we got the mutex from an object that failed
                EventLogHelper.WriteEntry((string.Format(CultureInfo.InvariantCulture, "LxiStoredData access mutex abandoned by prior process.")), EventLogEntryType.Warning, EventId.UnknownException);
                // AbandonedMutexException means this thread now owns the mutex after a previous
                // holder exited without releasing it, so the caller goes on as if it had acquired
                // the mutex normally.
                lockAcquired = true;
            }

            // In practice this is true, since WaitOne without a timeout returns only once the
            // mutex is held.
            return lockAcquired;
        }

        /// <summary>
        /// Returns a new GUID in its 36-character hyphenated form, used as the salt text.
        /// </summary>
        private static string GenerateSalt()
        {
            // A new GUID on each call gives each stored hash its own salt, even when two passwords
            // are identical.
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Sets, creates, or removes (for a null value) one root child and saves when testAutoStore
        /// is true; returns false on a NullReferenceException.
        /// </summary>
        private static bool SetXMLValue(string xmlTag, object value, bool testAutoStore)
        {
            bool retValue = true;

            try
            {
                // SetElementValue converts the value with LINQ to XML rules, so booleans become
                // "true"/"false" and doubles use an invariant format.
                xdoc.Element(XmlTagLxiData).SetElementValue(xmlTag, value);
                // Getters pass false when repairing a value and batched writes pass false for all
                // but the last, so a single save covers several changes.
                if (testAutoStore)
                {
                    AutoStoreLxiStoredData();
                }
            }
            catch (NullReferenceException)
            {
                // Happens when the root element is missing; the caller's getter still returns its
                // default.
                retValue = false;
            }

            return retValue;
        }

        /// <summary>
        /// Returns the element text or the default; a missing element gets the default written into
        /// the cached document without saving.
        /// </summary>
        private static string GetXMLValue(XElement root, string xmlTag, string defaultValue)
        {
            string retValue = defaultValue;

            try
            {
                // Reading .Value cannot fail to parse, so in practice only the missing-element
                // case reaches the handlers below.
                retValue = root.Element(xmlTag).Value;
            }
            catch (FormatException)
            {
                retValue = defaultValue;
                SetXMLValue(xmlTag, defaultValue, false);
            }
            catch (NullReferenceException)
            {
                ////  Missing element
                retValue = defaultValue;
                // If the root is missing too, this SetXMLValue call catches its own exception and
                // returns false, and the default is still returned.
                SetXMLValue(xmlTag, defaultValue, false);
            }
            catch (Exception e2)
            {
                EventLogHelper.WriteEntry(string.Format(CultureInfo.InvariantCulture, "GetXMLValue(string): error unknown exceptions {0}.", e2.ToString()), EventLogEntryType.Error, EventId.UnknownException);
                retValue = defaultValue;
                // Other exceptions are logged with their full text and rethrown, so the property
                // caller sees them.
                throw;
            }

            return retValue;
        }

        /// <summary>
        /// Parses the element with bool.Parse, writing the default back for missing or unparsable
        /// text.
        /// </summary>
        private static bool GetXMLValue(XElement root, string xmlTag, bool defaultValue)
        {
            bool retValue = defaultValue;

            try
            {
                // bool.Parse ignores case and surrounding spaces, so " TRUE " reads as true, while
                // "1" or "yes" throw FormatException.
                retValue = bool.Parse(root.Element(xmlTag).Value);
            }
            catch (FormatException)
            {
                retValue = defaultValue;
                // The default is written as a bool, so the stored text becomes "true" or "false"
                // after a repair.
                SetXMLValue(xmlTag, defaultValue, false);
            }
            catch (NullReferenceException)
            {
                retValue = defaultValue;
                ////  Missing element
                SetXMLValue(xmlTag, defaultValue, false);
            }
            catch (Exception e2)
            {
                EventLogHelper.WriteEntry(string.Format(CultureInfo.InvariantCulture, "GetXMLValue(bool): error unknown exceptions {0}.", e2.ToString()), EventLogEntryType.Error, EventId.UnknownException);
                retValue = defaultValue;
                throw;
            }

            return retValue;
        }

        /// <summary>
        /// Parses the element with int.Parse, writing the default back for missing or non-numeric
        /// text.
        /// </summary>
        private static int GetXMLValue(XElement root, string xmlTag, int defaultValue)
        {
            int retValue = defaultValue;

            try
            {
                // int.Parse uses the current culture; "" throws FormatException and falls back,
                // but "99999999999" throws OverflowException, which the general handler logs and
                // rethrows.
                retValue = int.Parse(root.Element(xmlTag).Value);
            }
            catch (FormatException)
            {
                retValue = defaultValue;
                SetXMLValue(xmlTag, defaultValue, false);
            }
            catch (NullReferenceException)
            {
                retValue = defaultValue;
                ////  Missing element
                SetXMLValue(xmlTag, defaultValue, false);
            }
            catch (Exception e2)
            {
                EventLogHelper.WriteEntry(
                    (string.Format(CultureInfo.InvariantCulture, "GetXMLValue(int): error unknown exceptions {0}.", e2.ToString())),
                    EventLogEntryType.Error,
                    EventId.UnknownException);
                retValue = defaultValue;
                throw;
            }

            return retValue;
        }

        /// <summary>
        /// Parses the element as a double with the invariant culture, writing the default back for
        /// missing or unparsable text.
        /// </summary>
        private static double GetXMLValue(XElement root, string xmlTag, double defaultValue)
        {
            double retValue = defaultValue;

            try
            {
                // Fixing the culture makes a dot the decimal separator on every machine, matching
                // how the values are written.
                retValue = double.Parse(root.Element(xmlTag).Value, CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                retValue = defaultValue;
                SetXMLValue(xmlTag, defaultValue, false);
            }
            catch (NullReferenceException)
            {
                retValue = defaultValue;
                ////  Missing element
                SetXMLValue(xmlTag, defaultValue, false);
            }
            catch (Exception e2)
            {
                EventLogHelper.WriteEntry(
                    (string.Format(CultureInfo.InvariantCulture, "GetXMLValue(double): error unknown exceptions {0}.", e2.ToString())),
                    EventLogEntryType.Error,
                    EventId.UnknownException);
                retValue = defaultValue;
                throw;
            }

            return retValue;
        }

        /// <summary>
        /// Writes the whole cached document to the file while the global mutex is held, returning
        /// true once the document has been written.
        /// </summary>
        private static bool SafeXmlSave()
        {
            ////  We don’t expose this to the driver for modification, the service explicitly saves the file
            bool retValue = false;

            // Holding the mutex keeps another process from reading a half-written file through
            // SafeXmlLoad.
            SafeWaitOne();

            // The file can still be locked or refused; the mutex is released whatever happens.
            try
            {
                // Handles the setting in the the contents in a safe way
                using (StreamWriter textStreamWriter = new StreamWriter(lxiStoredDataFilePath, false, Encoding.UTF8))
                {
                    // The StreamWriter was opened with append set to false, so the file is
                    // truncated and rewritten in full each time.
                    xdoc.Save(textStreamWriter);
                    retValue = true;

                    // This is only true for the first save after the default document is built on
                    // Win32NT.
                    if (ChangePermissions)
                    {
                        FileSecurity security = new FileSecurity();
                        // The new FileSecurity holds allow rules for the USERS and IIS_IUSRS
                        // groups, each with full control.
                        security.AddAccessRule(new FileSystemAccessRule("USERS", FileSystemRights.FullControl, AccessControlType.Allow));
                        security.AddAccessRule(new FileSystemAccessRule("IIS_IUSRS", FileSystemRights.FullControl, AccessControlType.Allow));
                        // The rules are applied while the writer still has the file open, inside
                        // the same mutex hold.
                        File.SetAccessControl(lxiStoredDataFilePath, security);
                        // Cleared so that later saves leave the file's access rules alone.
                        ChangePermissions = false;
                    }
                }
            }
            catch (XmlException xe)
            {
                ////This Error is a real error and needs to be addressed
                EventLogHelper.WriteEntry(string.Format(CultureInfo.InvariantCulture, "SaveXml: error xml exception {0}.", xe.ToString()), EventLogEntryType.Error, EventId.UnknownException);
            }
            finally
            {
                // The release sits in finally, so exceptions other than XmlException, such as
                // IOException, still free the mutex before they propagate.
                lxiMutex.ReleaseMutex();
            }

            // False when an XmlException was caught; callers in this class ignore the value.
            return retValue;
        }

        /// <summary>
        /// Replaces the cached document with the file's contents while holding the mutex; returns
        /// false when the file is not well-formed XML.
        /// </summary>
        private static bool SafeXmlLoad()
        {
            bool retValue = false;

            // Waiting here keeps the read from overlapping a save made by another process.
            SafeWaitOne();

            // Handles LoadLxiData contents improperly written; this should never happen with the safe write routine
            try
            {
                // Whitespace is preserved so that saving after a load keeps the file's layout;
                // xdoc is assigned only after a successful parse.
                xdoc = XDocument.Load(lxiStoredDataFilePath, LoadOptions.PreserveWhitespace);
                // Resets the declaration so the document always carries a UTF-8 declaration,
                // whatever the loaded file had.
                xdoc.Declaration = new XDeclaration("1.0", "utf-8", null);
                // Only a successful load returns true; RetrieveLxiStoredData relies on this to
                // decide whether to build defaults.
                retValue = true;
            }
            catch (XmlException xe)
            {
                ////This Error is a real error and needs to be addressed
                EventLogHelper.WriteEntry(string.Format(CultureInfo.InvariantCulture, "LoadXml: error bad file exception {0}.", xe.ToString()), EventLogEntryType.Error, EventId.UnknownException);
                // The reset itself happens in RetrieveLxiStoredData when it sees the false return;
                // a Refresh keeps the previous cache instead.
                EventLogHelper.WriteEntry(string.Format(CultureInfo.InvariantCulture, "LoadXml: corrupt xml file has reset all values to their defaults."), EventLogEntryType.Error, EventId.UnknownException);
            }
            finally
            {
                // Released in finally, so a file that is missing or locked also frees the mutex
                // before its exception propagates.
                lxiMutex.ReleaseMutex();
            }

            return retValue;
        }

        // This is the core (initial or fallback) load of LxiData.xml from the file system, or as a last resort, hard initialization of definitions
        // that ensures a valid version of LxiData.xml.  Finally called within every entry function to assure proper state prior to functional
        // changes.
        private static void RetrieveLxiStoredData()
        {
            // Tracks whether a usable document was loaded from disk; it stays false when the file
            // is missing or corrupt.
            bool handlerPass = false;
            if (!retrieved)
            {
                // Sets up the mutex and path that LxiStoredDataFileExists and SafeXmlLoad rely on.
                InitializeLxiDataAccess();

                // A corrupt file counts as existing here; the failed load then leads to the
                // default document overwriting it.
                if (LxiStoredDataFileExists)
                {
                    ////has the file already been written by any of the relevant services
                    handlerPass = SafeXmlLoad();
                }

                // Reached on first run and after a failed parse; either way a complete default
                // document replaces the file.
                if (!handlerPass)
                {
                    ////this is where the file is generated on first execution
                    xdoc = new XDocument(new XElement(XmlTagLxiData));
                    XElement xmlRoot;
                    string hash;
                    string salt;

                    // The root is fetched once and every default element is added under it.
                    xmlRoot = xdoc.Element(XmlTagLxiData);

                    // One salt and hash serve both the live pair and the Default pair, so
                    // PasswordHash and PasswordHashDefault start out equal.
                    salt = GenerateSalt();
                    hash = ComputePasswordHash(LxiStoredData.DefPassword, salt);

                    // Each default element is added in the fixed order below, which is the layout
                    // of a new file; lookups do not depend on that order.
                    xmlRoot.Add(new XElement(XmlTagPasswordHash, hash));
                    xmlRoot.Add(new XElement(XmlTagPasswordHashDefault, hash));
                    // The salts are stored next to the hashes so that VerifyPassword can check the
                    // default password right away.
                    xmlRoot.Add(new XElement(XmlTagPasswordSalt, salt));
                    xmlRoot.Add(new XElement(XmlTagPasswordSaltDefault, salt));
                    // Booleans are stored through ToString, giving "True" or "False", which
                    // bool.Parse reads back.
                    xmlRoot.Add(new XElement(XmlTagPasswordCheckingEnabled, LxiStoredData.DefPasswordCheckingEnabled));
                    xmlRoot.Add(new XElement(XmlTagPasswordCheckingEnabledDefault, LxiStoredData.DefPasswordCheckingEnabled));
                    xmlRoot.Add(new XElement(XmlTagManufacturer, LxiStoredData.DefManufacturer));
                    xmlRoot.Add(new XElement(XmlTagSerialNumber, LxiStoredData.DefSerialNumber));
                    xmlRoot.Add(new XElement(XmlTagUsbModelCode, LxiStoredData.DefUsbModelCode.ToString(CultureInfo.InvariantCulture)));
                    xmlRoot.Add(new XElement(XmlTagDriverUrl, LxiStoredData.DefDriverUrl));
                    xmlRoot.Add(new XElement(XmlTagDescription, LxiStoredData.DefDescription));
                    xmlRoot.Add(new XElement(XmlTagServiceNameMdnsResolved, LxiStoredData.DefServiceNameMdnsResolved));
                    xmlRoot.Add(new XElement(XmlTagHostName, LxiStoredData.DefHostName));
                    xmlRoot.Add(new XElement(XmlTagHostNameMdnsResolved, LxiStoredData.DefHostNameMdnsResolved));
                    xmlRoot.Add(new XElement(XmlTagExtension, LxiStoredData.DefExtension));
                    xmlRoot.Add(new XElement(XmlTagFirmwareRevision, LxiStoredData.DefFirmwareRevision));
                    xmlRoot.Add(new XElement(XmlTagGpibAddress, LxiStoredData.DefGpibAddress.ToString(CultureInfo.InvariantCulture)));
                    xmlRoot.Add(new XElement(XmlTagInstrumentType, LxiStoredData.DefInstrumentType));
                    xmlRoot.Add(new XElement(XmlTagIsInstrument, LxiStoredData.DefIsInstrument.ToString(CultureInfo.InvariantCulture)));
                    xmlRoot.Add(new XElement(XmlTagIsLxiCompliant, LxiStoredData.DefIsLxiCompliant.ToString(CultureInfo.InvariantCulture)));
                    xmlRoot.Add(new XElement(XmlTagLxiClass, LxiStoredData.DefLxiClass));
                    xmlRoot.Add(new XElement(XmlTagLxiExtensions, LxiStoredData.DefLxiExtensions));
                    xmlRoot.Add(new XElement(XmlTagLxiVersion, LxiStoredData.DefLxiVersion));
                    xmlRoot.Add(new XElement(XmlTagSupportsAutoMdix, LxiStoredData.DefSupportsAutoMdix.ToString(CultureInfo.InvariantCulture)));
                    xmlRoot.Add(new XElement(XmlTagSupportsGpib, LxiStoredData.DefSupportsGpib.ToString(CultureInfo.InvariantCulture)));
                    xmlRoot.Add(new XElement(XmlTagSupportsScpi, LxiStoredData.DefSupportsScpi.ToString(CultureInfo.InvariantCulture)));
                    xmlRoot.Add(new XElement(XmlTagSupportsUsb, LxiStoredData.DefSupportsUsb.ToString(CultureInfo.InvariantCulture)));
                    xmlRoot.Add(new XElement(XmlTagLxiVersionNumber, LxiStoredData.DefLxiVersionNumber.ToString(CultureInfo.InvariantCulture)));
                    xmlRoot.Add(new XElement(XmlTagWebpageCclVersionNumber, LxiStoredData.DefWebpageCclVersionNumber.ToString(CultureInfo.InvariantCulture)));
                    xmlRoot.Add(new XElement(XmlTagSaveStaticIpProperties, LxiStoredData.DefSaveStaticIpProperties.ToString(CultureInfo.InvariantCulture)));
                    xmlRoot.Add(new XElement(XmlTagMdnsEnabled, LxiStoredData.DefMdnsEnabled.ToString(CultureInfo.InvariantCulture)));
                    xmlRoot.Add(new XElement(XmlTagHiSlipPort, LxiStoredData.DefHislipPort.ToString(CultureInfo.InvariantCulture)));
                    xmlRoot.Add(new XElement(XmlTagScpiSocketPort, LxiStoredData.DefScpiSocketPort.ToString(CultureInfo.InvariantCulture)));
                    xmlRoot.Add(new XElement(XmlTagScpiTelnetPort, LxiStoredData.DefScpiTelnetPort.ToString(CultureInfo.InvariantCulture)));
                    xmlRoot.Add(new XElement(XmlTagModelName, LxiStoredData.DefModelName));
                    // Starts the module list with three sample entries, the last with no Comment,
                    // which the getter returns with an empty comment.
                    xmlRoot.Add(
                        new XElement(
                        XmlTagSoftwareModuleDescriptions,
                        new XElement(
                            XmlTagSoftwareModuleDescription,
                            new XElement(XmlTagSoftwareModuleDescriptionName, "Name1"),
                            new XElement(XmlTagSoftwareModuleDescriptionComment, "Comment1")),
                        new XElement(
                        XmlTagSoftwareModuleDescription,
                        new XElement(XmlTagSoftwareModuleDescriptionName, "Name2"),
                        new XElement(XmlTagSoftwareModuleDescriptionComment, "Comment2")),
                        new XElement(
                        XmlTagSoftwareModuleDescription,
                        new XElement(XmlTagSoftwareModuleDescriptionName, "Name No Comment"))));

                    ////Hard Initial Save
                    ChangePermissions = Environment.OSVersion.Platform == PlatformID.Win32NT;
                    // The hard save writes the defaults, and on Win32NT also sets the file access
                    // rules; an IOException here leaves retrieved false, so the next access tries
                    // again.
                    SafeXmlSave();
                    // This is logged as an error even on a normal first run, because any missing
                    // or unreadable file leads here.
                    EventLogHelper.WriteEntry(string.Format(CultureInfo.InvariantCulture, "Initialization error no LxiData.xml file was found, default file generated."), EventLogEntryType.Error, EventId.UnknownException);
                }

                // Set only after a load or default save completes, so an exception thrown above
                // makes the next property access retry the whole sequence.
                retrieved = true;
            }
        }

        // The core save routine of all property set updates, when AutoStore is not explicitly turned off.
        private static void AutoStoreLxiStoredData()
        {
            // Checks the calling thread's switch only; another thread's autosave can still write
            // this thread's pending changes, because the document is shared.
            if (autoSaveOff)
            {
                return;
            }

            // Goes through Commit, so autosaved and explicit saves use the same mutex-guarded
            // write.
            Commit();
        }

        // Prior to any operation, ensure that the LxiStoredData file system location exists and that the
        // global named mutex exists.
        private static void InitializeLxiDataAccess()
        {
            // Runs the setup once per process; if the mutex could not be created, it stays null
            // and the next call repeats the setup.
            if (lxiMutex == null)
            {
                // Set file path
                string lxiStoredDataFileFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Keysight\\Application Services");
                // The folder is created on first use, so the file can be written even on a new
                // machine.
                if (!Directory.Exists(lxiStoredDataFileFolderPath))
                {
                    Directory.CreateDirectory(lxiStoredDataFileFolderPath);
                }

                // The file name is fixed, so every process that uses this class reads and writes
                // the same file.
                lxiStoredDataFilePath = Path.Combine(lxiStoredDataFileFolderPath, "LxiData.xml");

                // Open mutex that ensures sequential, exclusive read and write access to LxiData.xml
                string lxiMutexName = @"Global\LxiData_xml_{5530EDC4-63B9-452B-A127-D5011CCF1920}";
                // The Global\ prefix puts the mutex in the machine-wide Windows namespace, so
                // processes in different sessions share it.
                try
                {
                    bool createdNew;
                    // Asks for the mutex without initial ownership; SafeWaitOne takes ownership
                    // before each read or write.
                    lxiMutex = CclMutex.Create(false, lxiMutexName, out createdNew);
                }
                catch (UnauthorizedAccessException ms)
                {
                    // An access-denied failure is only logged; lxiMutex stays null in that case.
                    EventLogHelper.WriteEntry(lxiMutexName + " as Read Mutex: " + ms.ToString(), System.Diagnostics.EventLogEntryType.Error, EventId.UnknownException);
                }
            }
        }

        /// <summary>
        /// Encrypts and decrypts strings with a symmetric cipher whose key and IV are derived from
        /// a caller-supplied password and fixed class settings.
        /// </summary>
        internal static class Cryptography
        {
            /// <summary>
            /// Encrypt and Decrypt both derive their key from the iteration count, hash name and
            /// salt below, so changing any of them makes strings encrypted earlier impossible to
            /// decrypt.
            /// </summary>
            private static int iterations = 2;
            private static string hashAlgorithm = "SHA1";
            private static string salt = "SALT_PLACEHOLDER";

            internal static string Encrypt(string value, string password)
            {
                // Uses Rijndael with the 256-bit key and 128-bit block set in the generic
                // overload, which is AES-256.
                return Encrypt<RijndaelManaged>(value, password);
            }

            /// <summary>
            /// Returns the Base64 of the CBC-encrypted UTF-8 bytes, or string.Empty when the cipher
            /// rejects its parameters. A null value throws before the algorithm is created.
            /// </summary>
            [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "UNRESOLVED CA WARNING")]
            internal static string Encrypt<T>(string value, string password)

                where T : SymmetricAlgorithm, new()
            {
                byte[] valueBytes = Encoding.UTF8.GetBytes(value);

                byte[] encryptedBytes;
                // Created outside the try so that the finally below always has an instance to
                // dispose.
                T symmetricAlgorithm = new T();
                try
                {
                    // The key size must be set before the key is assigned, because the key length
                    // is derived from it.
                    symmetricAlgorithm.KeySize = 256;
                    symmetricAlgorithm.BlockSize = 128;

                    byte[] saltBytes = Encoding.ASCII.GetBytes(salt);
                    // The same password, salt, hash name and iteration count produce the same byte
                    // stream each time, which is what lets Decrypt rebuild the key and IV.
                    PasswordDeriveBytes passwordDeriveBytes = new PasswordDeriveBytes(password, saltBytes, hashAlgorithm, iterations);
                    // 256 / 8 gives 32 key bytes taken from the start of the derived stream.
                    symmetricAlgorithm.Key = passwordDeriveBytes.GetBytes(symmetricAlgorithm.KeySize / 8);
                    // The IV is the next 16 bytes (128 / 8) of the same stream, so the key and IV
                    // never overlap and are fixed for a given password.
                    symmetricAlgorithm.IV = passwordDeriveBytes.GetBytes(symmetricAlgorithm.BlockSize / 8);
                    // CBC is used with the algorithm's default padding, so the ciphertext is
                    // always a whole number of 16-byte blocks.
                    symmetricAlgorithm.Mode = CipherMode.CBC;

                    try
                    {
                        using (ICryptoTransform cryptoTransform = symmetricAlgorithm.CreateEncryptor(symmetricAlgorithm.Key, symmetricAlgorithm.IV))
                        {
                            using (MemoryStream memoryStream = new MemoryStream())
                            {
                                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write))
                                {
                                    cryptoStream.Write(valueBytes, 0, valueBytes.Length);
                                    // FlushFinalBlock writes the padded last block; without it the
                                    // output would be missing up to 16 bytes. A 5-byte input gives
                                    // 16 cipher bytes.
                                    cryptoStream.FlushFinalBlock();

                                    // Read inside the using blocks, after the final block, so the
                                    // array holds the complete ciphertext.
                                    encryptedBytes = memoryStream.ToArray();
                                }
                            }
                        }
                    }
                    catch (ArgumentException)
                    {
                        // A rejected key, IV or mode gives an empty string instead of an
                        // exception.
                        return string.Empty;
                    }

                    // Clear releases the algorithm's key material before the finally disposes it.
                    symmetricAlgorithm.Clear();
                }
                finally
                {
                    if (symmetricAlgorithm != null)
                    {
                        symmetricAlgorithm.Dispose();
                    }
                }

                // 16 cipher bytes encode to 24 Base64 characters.
                return Convert.ToBase64String(encryptedBytes);
            }

            internal static string Decrypt(string value, string password)
            {
                // Uses the same algorithm as Encrypt, so values produced there decrypt with the
                // same password.
                return Decrypt<RijndaelManaged>(value, password);
            }

            /// <summary>
            /// Reverses Encrypt: decodes Base64, derives the same key and IV, and decrypts. Invalid
            /// Base64 throws FormatException before anything else happens.
            /// </summary>
            [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "UNRESOLVED CA WARNING")]
            internal static string Decrypt<T>(string value, string password)

                where T : SymmetricAlgorithm, new()
            {
                // Decoding happens outside the inner try, so a FormatException goes straight to
                // the caller.
                byte[] encryptedBytes = Convert.FromBase64String(value);

                byte[] decryptedBytes;
                int decryptedByteCount = 0;
                T symmetricAlgorithm = new T();
                try
                {
                    symmetricAlgorithm.KeySize = 256;
                    symmetricAlgorithm.BlockSize = 128;

                    byte[] saltBytes = Encoding.ASCII.GetBytes(salt);
                    PasswordDeriveBytes passwordDeriveBytes = new PasswordDeriveBytes(password, saltBytes, hashAlgorithm, iterations);
                    symmetricAlgorithm.Key = passwordDeriveBytes.GetBytes(symmetricAlgorithm.KeySize / 8);
                    symmetricAlgorithm.IV = passwordDeriveBytes.GetBytes(symmetricAlgorithm.BlockSize / 8);
                    symmetricAlgorithm.Mode = CipherMode.CBC;

                    try
                    {
                        using (ICryptoTransform cryptoTransform = symmetricAlgorithm.CreateDecryptor(symmetricAlgorithm.Key, symmetricAlgorithm.IV))
                        {
                            using (MemoryStream memoryStream = new MemoryStream(encryptedBytes))
                            {
                                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Read))
                                {
                                    // CBC with padding never yields more plaintext than
                                    // ciphertext, so a buffer of the ciphertext length is large
                                    // enough.
                                    decryptedBytes = new byte[encryptedBytes.Length];
                                    // The count returned by Read gives how many buffer bytes are
                                    // real plaintext; the rest of the buffer is ignored.
                                    decryptedByteCount = cryptoStream.Read(decryptedBytes, 0, decryptedBytes.Length);
                                }
                            }
                        }
                    }
                    catch (ArgumentException)
                    {
                        // Only ArgumentException is caught; a CryptographicException from the
                        // padding check, as a wrong password usually causes, is not caught here.
                        return string.Empty;
                    }

                    symmetricAlgorithm.Clear();
                }
                finally
                {
                    if (symmetricAlgorithm != null)
                    {
                        symmetricAlgorithm.Dispose();
                    }
                }

                // Decodes only the first decryptedByteCount bytes, so trailing zero bytes in the
                // buffer never appear in the returned string.
                return Encoding.UTF8.GetString(decryptedBytes, 0, decryptedByteCount);
            }
        }
    }
}
