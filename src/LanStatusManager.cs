/*
 * Works out the LAN status (Fault, NoFault or Identify) from the current network configuration and
 * the DHCP flags held by LxiDataManager, and notifies subscribers when it may have changed. The
 * first subscriber starts the native IP address watcher and hooks LxiDataManager events. The
 * watcher and LanStatusChanged both lead to FireLANAddressChangeDetectEvent, which invokes
 * subscribers under s_lanEventAccessLock. DataChanged closes HiSLIP connections when a LAN reset
 * starts. Removing the last subscriber tears these down. Besides computing the status, the
 * CurrentLanStatus getter updates the shared DHCP flags, the remembered IPv6 address and
 * DhcpAddressTimer.
 */
using Keysight.Ccl.Api.SystemManagement;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;

namespace Keysight.Ccl.Api.Lxi
{
    /// <summary>
    /// Class to determine Lan state, as well as Sending Lan related messages to the PIO.
    /// </summary>
    public sealed class LanStatusManager
    {
        internal const string USER32 = "user32.dll";
        internal const string KERNEL32 = "kernel32.dll";

        #region Private Fields
        /// <summary>
        /// The first valid IPv6 global address seen after DHCPv6 counts as obtained. A later,
        /// different address makes CurrentLanStatus report Fault, and empty means no address has
        /// been recorded yet.
        /// </summary>
        static string s_lastIpv6GlobalAddress;
        static IPAdressWatcher watcher;
        /// <summary>
        /// Holds 0 or 1. It is an int rather than a bool because Interlocked.Exchange has no bool
        /// overload. AddLanStatusNotifications swaps it to 1, and it is reset to 0 under the lock
        /// when the last handler goes.
        /// </summary>
        static int InitializeDone = 0;
        /// <summary>
        /// Adding, removing and raising all take this lock, so the invocation list never changes
        /// while handlers are being invoked.
        /// </summary>
        static object s_lanEventAccessLock = new object();
        #endregion Private Fields

        #region Initialization

        private abstract class NativeMethods
        {
            private const string NativeDll = "KeysightLxiUnmanaged.dll";

            internal const int LxiLanStatusSuccess = 0;
            internal const int LxiLanStatusFailed = 1;
            internal const int LxiLanStatusUninitialized = 2;
            internal const CallingConvention CallConvention = CallingConvention.Cdecl;

            [DllImport(NativeDll)]
            internal static extern int HISlipCloseConnections();
        }
        #endregion

        #region Event Notification
        internal delegate void LxiLanStatusChangeEventHandler();
        internal static event LanStatusDetect s_lanStatusDetect;
        #endregion

        private LanStatusManager()
        {
            // static class
        }

        /// <summary>
        /// Handlers run one at a time on the calling thread while the lock is held. From the
        /// watcher, that thread is a thread-pool thread. A slow handler delays other raises and
        /// every add or remove.
        /// </summary>
        internal static void FireLANAddressChangeDetectEvent()
        {
            lock (s_lanEventAccessLock)
            {
                if (s_lanStatusDetect != null)
                {
                    s_lanStatusDetect();
                }
            }
        }

        /// <summary>
        /// Adds a event handler to LanStatusDetect event.
        /// </summary>
        /// <param name="lanStatusDetect">Callback to add to the list.</param>
        public static void AddLanStatusNotifications(LanStatusDetect lanStatusDetect)
        {
            lock (s_lanEventAccessLock)
            {
                s_lanStatusDetect += lanStatusDetect;
            }

            // The first subscriber claims the flag atomically, so Initialize runs once, and a
            // failed PalIO check doesn't start a second watcher on the next subscription. No lock
            // is held: Initialize subscribes to the data manager, whose dispatch can call back
            // into FireLANAddressChangeDetectEvent.
            if (Interlocked.Exchange(ref InitializeDone, 1) == 0)
            {
                Initialize();
            }
        }

        /// <summary>
        /// Removes a event handler from LanStatusDetect event.
        /// </summary>
        /// <param name="lanStatusDetect">Callback to remove to the list.</param>
        public static void RemoveLanStatusNotifications(LanStatusDetect lanStatusDetect)
        {
            bool lastRemoved = false;
            lock (s_lanEventAccessLock)
            {
                s_lanStatusDetect -= lanStatusDetect;

                // When the last handler is removed the native watch stops, the data manager
                // handlers are dropped and the flag resets, so the next subscriber starts it again.
                if (s_lanStatusDetect == null)
                {
                    IPAdressWatcher.stop();
                    InitializeDone = 0;
                    lastRemoved = true;
                }
            }

            // Outside the lock, which a LanStatusChanged dispatch may be waiting for.
            if (lastRemoved)
            {
                LxiDataManager.Instance.LanStatusChanged -= LanStatusChangeHandler;
                LxiDataManager.Instance.DataChanged -= DataChangeHandler;
            }
        }

        /// <summary>
        /// The watcher starts before the PalIO version check. When the check throws
        /// InvalidOperationException, the watcher and the handlers hooked so far stay in place and
        /// InitializeDone stays 1. The exception then reaches the AddLanStatusNotifications caller
        /// after its handler has already been added.
        /// </summary>
        private static void Initialize()
        {
            watcher = new IPAdressWatcher();
            watcher.start();

            // With SuppressIdentifyCallback set, LanStatusChanged from the data manager does not
            // raise the event here; only the watcher started above does.
            if(!SuppressIdentifyCallback)
            {
                LxiDataManager.Instance.LanStatusChanged += LanStatusChangeHandler;
            }

            // When hosted as a web service, the LCI HiSLIP close hook and the PalIO version check
            // are both skipped.
            if (!IsWebServiceHosted)
            {
                LxiDataManager.Instance.DataChanged += DataChangeHandler;

                // Lan Status Manager is only supported with HPP version, or greater, 1.3
                try
                {
                    PalUtilities.VerifyPalVersion("PalIO.dll", 1, 3);
                }
                catch (Win32Exception e)
                {
                    EventLogHelper.WriteEntry("LanStatusManager requires a newer version HPP PalIO.dll", EventLogEntryType.Error, EventId.LanStatusManager);
                    throw new InvalidOperationException("LanStatusManager requires a newer version HPP PalIO.dll", e);
                }
            }
        }

        #region Event Handlers

        /// <summary>
        /// Acts only when LciInProgress changes to true, that is, when a LAN reset begins. It then
        /// asks the native library to close HiSLIP connections and logs any result other than
        /// LxiLanStatusSuccess. IsWebServiceHosted is checked again because it can be set after
        /// Initialize ran.
        /// </summary>
        private static void DataChangeHandler(object sender, DataChangedEventArgs e)
        {
            LxiDataId dataId = e.DataId;
            if ((dataId == LxiDataId.LciInProgress) && LxiDataManager.Instance.LciInProgress)
            {
                if (!IsWebServiceHosted)
                {
                    int retValue = LanStatusManager.NativeMethods.HISlipCloseConnections();
                    if (retValue != NativeMethods.LxiLanStatusSuccess)
                    {
                        EventLogHelper.WriteEntry(String.Format("LCI Lan Reset Hislip Connection Close failed, error {0}.\n", retValue), EventLogEntryType.Error, EventId.LanStatusManager);
                    }
                }
            }
        }

        private static void LanStatusChangeHandler(object sender, EventArgs e)
        {
            FireLANAddressChangeDetectEvent();
        }
        #endregion

        /// <summary>
        /// Gets \ Sets Cdfipc state.
        /// </summary>
        internal static bool CdfIpc
        {
            get;
            set;
        }

        /// <summary>
        /// Gets \ Sets whether the Identify callback is suppressed.
        /// </summary>
        internal static bool SuppressIdentifyCallback
        {
            get;
            set;
        }

        private static bool Identify
        {
            get
            {
                return LxiDataManager.Instance.Identify;
            }

            set
            {
                LxiDataManager.Instance.Identify = value;
            }
        }

        /// <summary>
        /// Broadcast Identify state to other processes.
        /// </summary>
        public static void BroadcastStartIdentify()
        {
            Identify = true;
        }

        /// <summary>
        /// Broadcast ending of Identify state to other processes.
        /// </summary>
        public static void BroadcastStopIdentify()
        {
            Identify = false;
        }

        internal static bool ObtainedDhcpAddress
        {
            get
            {
                return LxiDataManager.Instance.ObtainedDhcpAddress;
            }

            set
            {
                LxiDataManager.Instance.ObtainedDhcpAddress = value;
            }
        }

        internal static bool ObtainedDhcpV6Address
        {
            get
            {
                return LxiDataManager.Instance.ObtainedDhcpV6Address;
            }

            set
            {
                LxiDataManager.Instance.ObtainedDhcpV6Address = value;
            }
        }

        /// <summary>
        /// Read by Initialize and DataChangeHandler, which skip the DataChanged hook, the HiSLIP
        /// close and the PalIO check when it is true.
        /// </summary>
        internal static bool IsWebServiceHosted
        {
            get;
            set;
        }

        /// <summary>
        /// Gets whether LAN Conformance Test in progress.
        /// </summary>
        public static bool LanResetInProgress
        {
            get
            {
                return LxiDataManager.Instance.LciInProgress;
            }

            internal set
            {
                if (value != LxiDataManager.Instance.LciInProgress)
                {
                    LxiDataManager.Instance.LciInProgress = value;
                }
            }
        }

        internal static bool RecentLogicalDisconnect
        {
            get;
            set;
        }

        /// <summary>
        /// Retrieves current state of LAN (Fault, NoFault, or Identify).
        /// </summary>
        public static LanStatus CurrentLanStatus
        {
            [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
            [SuppressMessage("Microsoft.Maintainability", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Same code on desktop, no problems")]
            get
            {
                // If retrieval fails, the getter returns Fault at once and leaves every flag, the
                // timer and RecentLogicalDisconnect unchanged.
                LanStatus returnStatus = LanStatus.NoFault;

                #region Check Link Info
                NetworkConfiguration info = new NetworkConfiguration();
                if (!info.Retrieve())
                {
                    returnStatus = LanStatus.Fault;
                    return returnStatus;
                }

                // If the flag cannot be read, this stays false and the lease is treated as not
                // obtained.
                bool obtainedDhcp = false;
                try
                {
                    obtainedDhcp = ObtainedDhcpAddress;
                    // A static configuration cannot hold a DHCP lease, so a leftover flag is
                    // cleared in the data manager. The local copy keeps the old value, but it is
                    // only consulted when DHCP is on.
                    if (!info.Dhcp && obtainedDhcp)
                    {
                        ObtainedDhcpAddress = false;
                    }
                }
                catch (InvalidOperationException)
                {
                    EventLogHelper.WriteEntry("CurrentLanStatus: unable to access ObtainedDhcpAddress", EventLogEntryType.Warning, EventId.LanStatusManager);
                }

                bool obtainedDhcpV6 = false;
                try
                {
                    obtainedDhcpV6 = ObtainedDhcpV6Address;
                }
                catch (InvalidOperationException)
                {
                    EventLogHelper.WriteEntry("CurrentLanStatus: unable to access ObtainedDhcpV6Address", EventLogEntryType.Warning, EventId.LanStatusManager);
                }

                // Without DHCPv6, the remembered address is dropped, so the next global address
                // seen becomes the new baseline.
                if (!obtainedDhcpV6)
                {
                    s_lastIpv6GlobalAddress = string.Empty;
                }

                if (info.IPAddress.Equals("127.0.0.1") || info.IPAddress.Equals("0.0.0.0"))
                {
                    Identify = false;
                    returnStatus = LanStatus.Fault;
                    if (info.InterfaceOperatingStatus != InterfaceOperatingStatus.Operational)
                    {
                        ObtainedDhcpAddress = false;
                        ObtainedDhcpV6Address = false;
                        s_lastIpv6GlobalAddress = string.Empty;
                        LanStatusManager.DhcpAddressTimer.Stop();
                        RecentLogicalDisconnect = false;
                    }
                    else
                    {
                        RecentLogicalDisconnect = true;
                    }

                    return returnStatus;
                }

                // A missing or ::0 global address with DHCPv6 obtained is Fault, but evaluation
                // continues and the link-local branch below may still set NoFault.
                if (obtainedDhcpV6)
                {
                    if (string.IsNullOrEmpty(info.Ipv6GlobalAddress) || info.Ipv6GlobalAddress.Equals("::0"))
                    {
                        Identify = false;
                        returnStatus = LanStatus.Fault;
                    }
                }

                // The first valid address becomes the baseline. If address A is the baseline and
                // address B is seen later, the result is Fault. A stays the baseline, so the fault
                // persists until ObtainedDhcpV6Address is cleared.
                if (!string.IsNullOrEmpty(info.Ipv6GlobalAddress) && !info.Ipv6GlobalAddress.Equals("::0"))
                {
                    if (string.IsNullOrEmpty(s_lastIpv6GlobalAddress))
                    {
                        s_lastIpv6GlobalAddress = info.Ipv6GlobalAddress;
                        ObtainedDhcpV6Address = true;
                    }
                    else if (s_lastIpv6GlobalAddress != info.Ipv6GlobalAddress)
                    {
                        returnStatus = LanStatus.Fault;
                        Identify = false;
                    }
                }

                // A 169.254 address means no lease is in effect, and DHCP off is always Fault. For
                // example, with DHCP on, RecentLogicalDisconnect true and the timer stopped or
                // started over 120 seconds ago, the old lease is forgotten and the result is
                // NoFault. With the lease still counted, the result is Fault.
                if (info.IPAddress.StartsWith("169.254", StringComparison.Ordinal))
                {
                    if (info.Dhcp && RecentLogicalDisconnect && LanStatusManager.DhcpAddressTimer.IsDhcpTimeOk(120))
                    {
                        ObtainedDhcpAddress = false;
                        obtainedDhcp = false;
                    }

                    if (!info.Dhcp)
                    {
                        returnStatus = LanStatus.Fault;
                        Identify = false;
                    }
                    else if ((info.Dhcp && (!obtainedDhcp)))
                    {
                        returnStatus = LanStatus.NoFault;
                    }
                    else if ((info.Dhcp && obtainedDhcp))
                    {
                        Identify = false;
                        returnStatus = LanStatus.Fault;
                    }

                    // Stopping here and restarting at each routable DHCP address means the timer
                    // measures time since the last evaluation that saw such an address.
                    LanStatusManager.DhcpAddressTimer.Stop();
                }
                else if (info.Dhcp)
                {
                    ObtainedDhcpAddress = true;
                    LanStatusManager.DhcpAddressTimer.Start();
                }

                #endregion Check Link Info

                // Every fault path above clears Identify first, so Identify is normally reported
                // only when no fault was found.
                if (Identify)
                {
                    returnStatus = LanStatus.Identify;
                }

                RecentLogicalDisconnect = false;

                return returnStatus;
            }
	    }

        #region DHCPAddress Timer
        internal static class DhcpAddressTimer
        {
            private static DateTime startTime;
            private static bool timerRunning = false;

            internal static void Start()
            {
                startTime = DateTime.Now;
                timerRunning = true;
            }

			internal static void Stop()
            {
                timerRunning = false;
            }

			/// <summary>
			/// Returns true when the timer is stopped or more than interval seconds have passed
			/// since Start. For example, with Start at 10:00:00 and interval 120, a call at
			/// 10:01:30 or at exactly 10:02:00 returns false, because CompareTo must be positive. A
			/// call at 10:02:01 returns true.
			/// </summary>
			internal static bool IsDhcpTimeOk(int interval)
            {
                if (!timerRunning)
                {
                    return true;
                }

                if ((DateTime.Now - startTime).CompareTo(new TimeSpan(0, 0, interval)) > 0)
                {
                    return true;
                }

                return false;
            }
        }
        #endregion DHCPAddress Timer
    }
}
