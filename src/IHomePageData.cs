/*
 * Declares the read-only view a home page renders from; the example program gets one from
 * IWebSiteData.CreateHomePageData and prints the connect strings, mDNS host name and MAC address
 * from it.
 */
namespace Keysight.Ccl.Api.Lxi
{
    /// <summary>
    /// Data shown on the instrument's LXI home page.
    /// </summary>
    public interface IHomePageData
    {
        string InstrumentName { get; }
        bool IsFrontPanelIndicatorEnabled { get; }
        bool IsLxi { get; }
        string Manufacturer { get; }
        string ModelNumber { get; }
        string SerialNumber { get; }
        string FirmwareRevision { get; }
        string Description { get; }
        string Vxi112ConnectString { get; }
        string Vxi113ConnectString { get; }
        string SocketConnectString { get; }
        string HislipConnectString { get; }
        string UsbConnectString { get; }
        string GpibConnectString { get; }
        string DnsHostName { get; }
        string NetBiosName { get; }
        string MdnsHostName { get; }
        string IPAddress { get; }
        string Ipv6Addresses { get; }
        /// <summary>
        /// Ipv6Enabled is a string, unlike the other flags here, which are bool.
        /// </summary>
        string Ipv6Enabled { get; }
        string ScpiSocketPort { get; }
        string ScpiTelnetPort { get; }
        string HislipPort { get; }
        string MacAddress { get; }
        bool SupportsAutoMdix { get; }
        bool IsLxiClassVisible { get; }
        string LxiClass { get; }
        bool IsLxiClassB { get; }
        string PrecisionTimeClockInElapsedSecondsFormat { get; }
        bool IsLxiExtensionsVisible { get; }
        string LxiExtensions { get; }
        string LxiVersion { get; }
        bool IsPrecisionTimeV2Enabled { get; }
        /// <summary>
        /// This is the only settable member, so a page can write it back; every other value is
        /// get-only.
        /// </summary>
        bool IsQuickStatusUpdated { get; set; }
        LxiQuickStatusSeverity QuickStatusSeverity { get; }
        string QuickStatusMessage { get; }
    }
}
