/*
 * Connects a native IP address watch in KeysightLxiUnmanaged.dll to LanStatusManager's
 * address-change event. start gives the native side a callback. Each callback queues a thread-pool
 * work item that raises the event, so subscriber handlers run on a pool thread rather than on the
 * thread that calls back from native code. stop is static and ends the native watch without
 * needing the instance that started it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Threading;

namespace Keysight.Ccl.Api.Lxi
{
    internal class IPAdressWatcher
    {
        private const string RetrieveNetworkSettingsDll = "KeysightLxiUnmanaged.dll";

        private static class NativeMethods
        {
            [DllImport(RetrieveNetworkSettingsDll)]
            internal static extern int StartAddressWatch(IPAddressChange addressChange);

            [DllImport(RetrieveNetworkSettingsDll)]
            internal static extern int StopAddressWatch();
        }

        private delegate void IPAddressChange();
        /// <summary>
        /// Holds the delegate handed to native code so that it stays reachable by the garbage
        /// collector for as long as the native side may call it.
        /// </summary>
        private IPAddressChange m_ipAddressChange;

        private void WorkItem(object unusedObj)
        {
            LanStatusManager.FireLANAddressChangeDetectEvent();
        }

        private void IPAddressChanged()
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(WorkItem));
        }

        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "Keysight.Ccl.Api.Lxi.IPAdressWatcher+NativeMethods.StopAddressWatch", Justification = "UNRESOLVED CA WARNING")]
        internal static void stop()
        {
            NativeMethods.StopAddressWatch();
        }

        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "Keysight.Ccl.Api.Lxi.IPAdressWatcher+NativeMethods.StartAddressWatch(Keysight.Ccl.Api.Lxi.IPAdressWatcher+IPAddressChange)", Justification = "UNRESOLVED CA WARNING")]
        internal void start()
        {
            m_ipAddressChange = new IPAddressChange(IPAddressChanged);
            NativeMethods.StartAddressWatch(m_ipAddressChange);
        }
    }
}
