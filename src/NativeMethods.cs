/*
 * Declares the native mDNS responder's entry points for P/Invoke, all cdecl and all bound to one
 * DLL through the two constants. Announce flags come in set/get pairs, one pair per service,
 * matching the bits of MdnsServiceTypes. Name setters take byte arrays rather than strings, so the
 * caller controls the encoding. The two getters at the end write into a buffer that the caller
 * supplies, with its size passed separately. Startup, shutdown and reconfigure return an int
 * status.
 */
using System.Runtime.InteropServices;

namespace Keysight.Ccl.Api.Lxi
{
    /// <summary>
    /// P/Invoke declarations of the mDNS responder in the native module. Names are passed as
    /// NUL-terminated UTF-8 byte arrays; the get calls fill the array they are given.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Every declaration below uses this convention, and it must match how the native module
        /// exports them; on 32-bit, a wrong convention unbalances the stack on return.
        /// </summary>
        private const CallingConvention CallConvention = CallingConvention.Cdecl;

        /// <summary>
        /// The runtime looks the file up on the first call into it, not when this class loads, so a
        /// missing DLL surfaces as DllNotFoundException at that first call.
        /// </summary>
        private const string NativeDll = "KeysightLxiUnmanaged.dll";

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern void mDnsSetHttpAnnounce(bool announce);

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern bool mDnsGetHttpAnnounce();

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern void mDnsSetLxiAnnounce(bool announce);

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern bool mDnsGetLxiAnnounce();

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern void mDnsSetScpiRawAnnounce(bool announce);

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern bool mDnsGetScpiRawAnnounce();

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern void mDnsSetScpiTelnetAnnounce(bool announce);

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern bool mDnsGetScpiTelnetAnnounce();

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern void mDnsSetVxi11Announce(bool announce);

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern bool mDnsGetVxi11Announce();

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern void mDnsSetHiSlipAnnounce(bool announce);

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern bool mDnsGetHiSlipAnnounce();

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern void mDnsLockPersistence();

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern void mDnsUnlockPersistence();

        /// <summary>
        /// No length is passed, so the native side finds the end of the name by its terminating NUL
        /// byte; an array without one would be read past its end.
        /// </summary>
        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern void mDnsSetPreferredServiceName(byte[] name);

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern void mDnsSetResolvedServiceName(byte[] name);

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern void mDnsSetPreferredHostname(byte[] name);

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern void mDnsSetResolvedHostname(byte[] name);

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern void mDnsSetVenderName(byte[] name);

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern void mDnsSetModelName(byte[] name);

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern void mDnsSetSerialNumber(byte[] serialNumber);

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern void mDnsSetFirmwareRevision(byte[] revision);

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern void mDnsSetAdapterIndex(int adapterIndex);

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern void mDnsSetHiSlipPort(int port);

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern void mDnsSetScpiTelnetPort(int port);

        /// <summary>
        /// The adapter index is passed here as well as through mDnsSetAdapterIndex; the int return
        /// is the responder's status.
        /// </summary>
        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern int mDnsStartup(int adapterIndex, int timeout, int announce);

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern int mDnsShutdown(int flags);

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern int mDnsReconfigure();

        /// <summary>
        /// length tells the native side how many bytes name can hold; the result is NUL-terminated
        /// UTF-8, so callers decode up to the first zero byte.
        /// </summary>
        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern void mDnsGetResolvedHostname(byte[] name, int length);

        [DllImport(NativeDll, CallingConvention = CallConvention)]
        internal static extern void mDnsGetResolvedServiceName(byte[] name, int length);
    }
}
