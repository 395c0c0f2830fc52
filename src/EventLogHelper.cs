using System;
using System.Diagnostics;

namespace Keysight.Ccl.Api.Lxi
{
    /// <summary>
    /// Event ids of the library's log entries.
    /// </summary>
    internal static class EventId
    {
        internal const int UnknownException = 1;
        internal const int GenericError = 2;
        internal const int ConfigurationError = 3;
        internal const int Mdns = 4;
        internal const int DnsTraffic = 5;
        internal const int LanStatusManager = 6;
        internal const int CclLxiDataManagerError = 7;
        internal const int HostNameGenerationError = 8;
    }

    /// <summary>
    /// Stands in for the Windows event log: each entry is one line on standard error.
    /// </summary>
    internal static class EventLogHelper
    {
        internal static void WriteEntry(string message, EventLogEntryType type, int eventId)
        {
            Console.Error.WriteLine("{0} {1}: {2}", type, eventId, message);
        }
    }
}
