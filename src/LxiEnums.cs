using System;

namespace Keysight.Ccl.Api.Lxi
{
    /// <summary>
    /// Ids of the LXI data items. The numbers travel through the native module's change channel,
    /// so each one has to match its native counterpart.
    /// </summary>
    public enum LxiDataId
    {
        None = 0,
        ServerProcessId,
        RegisterListener,
        RegisterListenerProcessId,
        OperationId,
        OperationStatus,
        ObtainedDhcpAddress,
        ObtainedDhcpV6Address,
        Identify,
        LciInProgress,
        FirmwareStatus,
        MdnsServiceTypes,
        QuickStatusMessage,
        QuickStatusSeverity,
        ModelName,
        Manufacturer,
        SerialNumber,
        PasswordHash,
        PasswordSalt,
        PasswordHashDefault,
        PasswordSaltDefault,
        PasswordCheckingEnabled,
        PasswordCheckingEnabledDefault,
        UsbManufacturerId,
        UsbModelCode,
        DriverUrl,
        Description,
        ServiceNameMdnsResolved,
        HostName,
        HostNameMdnsResolved,
        Extension,
        MdnsEnabled,
        FirmwareRevision,
        ConnectedDevices,
        GpibAddress,
        InstrumentType,
        IsInstrument,
        IsLxiCompliant,
        LxiClass,
        LxiExtensions,
        LxiVersion,
        ScpiSocketPort,
        ScpiTelnetPort,
        HislipPort,
        SupportsAutoMdix,
        SupportsGpib,
        SupportsScpi,
        SupportsUsb,
        IviSoftwareModuleDescriptions,
        LxiVersionNumber,
        WebpageCclVersion,
        SaveStaticIpProperties,
        LanConfigDhcpEnabled,
        LanConfigAutoDnsEnabled,
        LanConfigIpAddress,
        LanConfigGateway,
        LanConfigSubnetMask,
        LanConfigDnsServer1,
        LanConfigDnsServer2
    }

    /// <summary>
    /// Status returned by the native module and by the data manager's operations.
    /// </summary>
    public enum LxiDataResult
    {
        Success = 0,
        Failed = 1
    }

    /// <summary>
    /// Status of the instrument firmware, shared through the native module.
    /// </summary>
    public enum LxiFirmwareStatus
    {
        Unknown = 0
    }

    /// <summary>
    /// Severity of the quick status message shown on the home page.
    /// </summary>
    public enum LxiQuickStatusSeverity
    {
        None = 0
    }

    /// <summary>
    /// Services the instrument advertises over mDNS, one bit each.
    /// </summary>
    [Flags]
    public enum MdnsServiceTypes
    {
        None = 0,
        Http = 0x01,
        Lxi = 0x02,
        ScpiRaw = 0x04,
        ScpiTelnet = 0x08,
        Vxi11 = 0x10,
        HISlip = 0x20
    }

    /// <summary>
    /// Error numbers returned by the mDNS responder.
    /// </summary>
    public enum LxiMdnsError
    {
        NoError = 0,
        Ok = 0,
        MemFree = 1,
        AlreadyRegistered = 2,
        Invalid = 3
    }

    /// <summary>
    /// State of the LAN as shown by the instrument's LAN indicator.
    /// </summary>
    public enum LanStatus
    {
        NoFault,
        Fault,
        Identify
    }
}
