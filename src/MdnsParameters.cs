using System.ComponentModel;

namespace Keysight.Ccl.Api.Lxi
{
    /// <summary>Structure used to hold mDNS parameters</summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class MdnsParameters
    {
        /// <summary>Desired hostnames.</summary>
        public string DesiredHostName { get; set; }

        /// <summary>Hostname the instrument is actually using.
        /// This can differ if there is a name conflict with another
        /// instrument.</summary>
        public string ResolvedHostName { get; set; }

        /// <summary>Desired service name.</summary>
        public string DesiredServiceName { get; set; }

        /// <summary>Service name the instrument is actually using.
        /// This can differ if there is a name conflict with another
        /// instrument.</summary>
        public string ResolvedServiceName { get; set; }

        /// <summary>Is mDNS enabled?</summary>
        public bool MdnsEnabled { get; set; }

        /// <summary>Which services should be advertised?</summary>
        public MdnsServiceTypes ServiceTypes { get; set; }

        /// <summary>SCPI telnet port number</summary>
        public int ScpiTelnetPortNumber { get; set; }

        /// <summary>HiSlip port number</summary>
        public int HISlipPortNumber { get; set; }
    }
}
