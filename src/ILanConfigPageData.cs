namespace Keysight.Ccl.Api.Lxi
{
    /// <summary>
    /// Data of the LAN configuration page. A page writes the settable values, then hands the
    /// data to IWebSiteData.UpdateLanConfiguration.
    /// </summary>
    public interface ILanConfigPageData
    {
        bool IPAddressConfiguration { get; set; }
        bool DnsServerAddressConfiguration { get; set; }
        bool MdnsEnabled { get; set; }
        int HislipPort { get; set; }
        string IPAddress { get; set; }
        string SubnetMask { get; set; }
        string Gateway { get; set; }
        string DnsServer1 { get; set; }
        string DnsServer2 { get; set; }
        string HostName { get; set; }
        string Domain { get; }
        bool IsInstrument { get; }
        string Description { get; set; }
        string StaticIpAddress { get; }
        string StaticGateway { get; }
        string StaticSubnetMask { get; }
        string StaticDnsServer1 { get; }
        string StaticDnsServer2 { get; }
    }
}
