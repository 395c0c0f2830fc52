using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using Keysight.Ccl.Api.SystemManagement;

namespace Keysight.Ccl.Api.Lxi
{
    // This class is instantiated by Keysight.Ccl.LxiMdnsService.
    internal class MdnsMediatorServerSide : MdnsMediatorBase
    {
        // Singleton.
        private static MdnsMediatorServerSide s_mDnsMediatorServerSide;
        /// <summary>
        /// Held so the same delegate instance stays registered with LanStatusManager for the life
        /// of this object.
        /// </summary>
        private LanStatusDetect m_lanStatusDetect;

        private bool m_mDnsIsRunning;

        // To help determine if we're seeing a Gateway and DNS server change.
        private string m_lastIpAddress;
        private string m_lastIpv6Address;

        /// <summary>
        /// Milliseconds the conflict watch has run; zero means no watch worker is queued, and
        /// setting it back to 1 restarts a running watch's 20 second window.
        /// </summary>
        private int conflictCheckElapsed;
        
        private System.Threading.Timer m_delayedRestartTimer;
        
        /// <summary>
        /// Lazy creation has no lock, so two threads reading this first at the same moment could
        /// each build an instance and subscribe twice.
        /// </summary>
        public static MdnsMediatorServerSide Instance
        {
            get
            {
                if (s_mDnsMediatorServerSide == null)
                {
                    s_mDnsMediatorServerSide = new MdnsMediatorServerSide();
                }
                return s_mDnsMediatorServerSide;
            }
        }

        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "UNRESOLVED CA WARNING")]
        private MdnsMediatorServerSide()
        {
            // Must run first so the base properties read below (ServiceTypes, desired and resolved
            // names) are populated.
            Initialize();

            // Let service proceed with defaults while we emerge from
            // the hall of the mountain king.
            var tempArray = new byte[256];
            // Every persistence setter runs between lock and unlock, and finally releases the lock
            // even if a Punycode conversion or native call throws.
            try
            {
                NativeMethods.mDnsLockPersistence();

                // defaultServiceTypes == MdnsServiceTypes.Http So that it parses down well for conditional statement below.
                //instrumentServices = default as the starting point but since we're a utility.
                //we don't need the HTTP service, the default loader supplied.(configDataMgr)
                //We clear if the http bit is default but preserve the other bits, if present.
                if (ServiceTypes == MdnsServiceTypes.Http) 
                {
                    // Only a value equal to Http alone is cleared; any combination that includes
                    // other bits is announced as is.
                    ServiceTypes = MdnsServiceTypes.None;
                }

                SetAllLxiServiceAnnouncements(ServiceTypes);

                // Prime the Host and Service names.
                StringToUtf8(Punycode.ToAscii(DesiredHostName), tempArray);
                // The same 256-byte buffer is reused for each name, so each setter must consume it
                // before the next StringToUtf8 overwrites it.
                NativeMethods.mDnsSetPreferredHostname(tempArray);
                StringToUtf8(Punycode.ToAscii(ResolvedHostName), tempArray);
                NativeMethods.mDnsSetResolvedHostname(tempArray);

                StringToUtf8(Punycode.ToAscii(DesiredServiceName), tempArray);
                NativeMethods.mDnsSetPreferredServiceName(tempArray);
                StringToUtf8(Punycode.ToAscii(ResolvedServiceName), tempArray);
                NativeMethods.mDnsSetResolvedServiceName(tempArray);

                // The adapter index is set here while persistence is still locked, along with the
                // names, before the responder is started.
                NativeMethods.mDnsSetAdapterIndex(GetAdapterIndex());
            }
            finally
            {
                NativeMethods.mDnsUnlockPersistence();
            }

            // Starting service with last known IP address.
            LanStatusManager_LanStatusChanged();

            // We are now plugged in and live, subscribe to any changes as they come in.
            InitializeEventListenings();
        }

        // Finalizer for MdnsMediatorServerSide.
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "Keysight.Ccl.Api.Lxi.NativeMethods.mDnsShutdown(System.Int32)", Justification = "We are getting a bogus CA error when compiling for CE.")]
        ~MdnsMediatorServerSide()
        {
            // Shuts the responder down only if it was started; the shutdown result is ignored
            // because a finalizer has no caller to report to.
            if (m_mDnsIsRunning)
            {
                // Since we are in finalize we don't want or need to propagate any return values
                // up the stack.
                NativeMethods.mDnsShutdown(0);
                m_mDnsIsRunning = false;
            }
        }

        /// <summary>
        /// The timer is disposed whenever disposing is true, whether or not mDNS is running.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (m_mDnsIsRunning)
            {
                NativeMethods.mDnsShutdown(0);
                m_mDnsIsRunning = false;
            }

            if (disposing)
            {
                if (m_delayedRestartTimer != null)
                {
                    m_delayedRestartTimer.Dispose();
                    m_delayedRestartTimer = null;
                }
            }
            base.Dispose(disposing);
        }
        
        // Reset everything first to start clean on new InitInfo Message.
        public override void DoLanConfigurationInitialize()
        {
            // Resolved names are reset to the desired ones so a conflict-decorated name from
            // before is dropped and negotiation starts over.
            ResolvedServiceName = DesiredServiceName;
            ResolvedHostName = DesiredHostName;

            try
            {
                NativeMethods.mDnsLockPersistence();

                var tempArray = new byte[256];
                StringToUtf8(Punycode.ToAscii(DesiredServiceName), tempArray);
                NativeMethods.mDnsSetPreferredServiceName(tempArray);
                // Preferred and resolved names get the same bytes, so the responder begins with no
                // decoration.
                NativeMethods.mDnsSetResolvedServiceName(tempArray);

                StringToUtf8(Punycode.ToAscii(DesiredHostName), tempArray);
                NativeMethods.mDnsSetPreferredHostname(tempArray);
                NativeMethods.mDnsSetResolvedHostname(tempArray);

                // Now we have the names right, we can turn ON mDNS.
                MdnsEnabled = true;
            }
            finally
            {
                NativeMethods.mDnsUnlockPersistence();
            }

            // Starts or restarts the 20 second watch so any renaming caused by the fresh
            // announcement is picked up.
            CheckConflictResolutionNameChange();
        }

        internal override LxiMdnsError RegisterLxiServicesAsync(MdnsServiceTypes serviceTypes)
        {
            LxiMdnsError err = base.RegisterLxiServicesAsync(serviceTypes);
            // Every re-registration can trigger a name conflict, so the watch is restarted after
            // each one.
            CheckConflictResolutionNameChange();
            return err;
        }

        private void CheckConflictResolutionNameChange()
        {
            // If there is no mDNS, there will be no notice of name conflicts.
            if (!m_mDnsIsRunning)
            {
                return;
            }

            // The counter is a plain int shared with the pool thread, so the check and the set are
            // not atomic; a worker finishing at the same moment can leave a watch unqueued.
            if (conflictCheckElapsed == 0)
            {
                // Not currently performing a check for conflict name so queue worker.

                // We had to signal restart of time just in case we are in the middle
                // of an actively running CheckConflictResolutionNameChangeWorker thread.
                conflictCheckElapsed = 1;

                // The worker runs on a pool thread because each pass can sleep up to about 20
                // seconds.
                ThreadPool.QueueUserWorkItem(CheckConflictResolutionNameChangeWorker);
            }
            else
            {
                // Restart check for name collision. 
                conflictCheckElapsed = 1;
            }
        }

        private void CheckConflictResolutionNameChangeWorker(object unused)
        {
            // If there is no mDNS, there will be no notice of name conflicts.
            if (!m_mDnsIsRunning)
            {
                conflictCheckElapsed = 0;
                return;
            }

            // Watch for ~20 seconds for an mDNS name conflict..
            EventLogHelper.WriteEntry(string.Format("Starting mDNS Name Conflict Watch at {0}", Environment.TickCount), EventLogEntryType.Information, EventId.Mdns);
            // Each pass adds 500 ms, so about 40 polls occur unless a caller resets the counter to
            // 1 and lengthens the watch.
            while (conflictCheckElapsed < 20000)
            {
                if (DetectedConflictResolutionNameChange())
                {
                    EventLogHelper.WriteEntry(string.Format("Conflict detected at {0}", Environment.TickCount), EventLogEntryType.Information, EventId.Mdns);
                    conflictCheckElapsed = 0;
                    
                    return;
                }
                Thread.Sleep(500);
                conflictCheckElapsed += 500;
            }

            EventLogHelper.WriteEntry(string.Format("Exiting with No mDNS Name Conflict seen by {0}", Environment.TickCount), EventLogEntryType.Information, EventId.Mdns);

            // Restore semaphores, so next event will restart us.
            conflictCheckElapsed = 0;
        }

        // This is an mDNS query. 
        private bool DetectedConflictResolutionNameChange()
        {
            // If there is no mDNS, there will be no notice of name conflicts.
            if (!m_mDnsIsRunning)
            {
                return false;
            }

            bool detected = false;
            bool lastTryBecauseHostnameMissedTheChange = false;


            // Hostname is often delayed by up to 20 seconds.
            int lastTryBecauseHostnameMissedCount = 40;  

            var resolvedNameQuery = new byte[256];

            while (true)
            {
                // Inspect the Hostname. 
                NativeMethods.mDnsGetResolvedHostname(resolvedNameQuery, resolvedNameQuery.Length);
                String resolvedHostname = MdnsMediatorBase.Utf8ToString(resolvedNameQuery);

                // Note: This string is created from ASCII data so it does not need Punycode conversion to extract the string.

                // If the name looks like it has been decorated for uniqueness then it
                // is in response to a mDNS name conflict announcement.
                String baseName = DesiredHostName;
                // Only the first 10 characters are compared, so a decorated name still matches
                // when the decoration replaced the tail, for example "instrument-3" against a
                // desired "instrument01".
                if (baseName.Length > 10)
                {
                    baseName = baseName.Substring(0, 10);
                }

                if (resolvedHostname != ResolvedHostName && resolvedHostname.StartsWith(baseName, StringComparison.Ordinal))
                {
                    EventLogHelper.WriteEntry(string.Format("ResolvedHostName was '{0}' now '{1}' at {2}", ResolvedHostName, resolvedHostname, Environment.TickCount), EventLogEntryType.Information, EventId.Mdns);
                    ResolvedHostName = resolvedHostname;

                    // Service and hostname both changed, so the detection is complete.
                    if (detected)
                    {
                        break;
                    }

                    detected = true;
                }

                // Service has changed and was seen, but Hostname has not changed.
                // Let's keep waiting for the Hostname to change. 
                if (lastTryBecauseHostnameMissedTheChange && lastTryBecauseHostnameMissedCount != 0)
                {
                    // The counter is decremented before the test, so the loop stops after 40 waits
                    // without a hostname change.
                    if (--lastTryBecauseHostnameMissedCount == 0)
                    {
                        break;
                    }
                    Thread.Sleep(500);
                    EventLogHelper.WriteEntry(string.Format("Service changed but not hostname! {0}", lastTryBecauseHostnameMissedCount), EventLogEntryType.Information, EventId.Mdns);
                }
                else
                {
                    // With no services announced, only the hostname can change, so a single pass
                    // is enough.
                    if ((ServiceTypes == MdnsServiceTypes.None) ||
                        (lastTryBecauseHostnameMissedTheChange))
                    {
                        return detected;
                    }

                    // Are we acting like an Instrument?
                    NativeMethods.mDnsGetResolvedServiceName(resolvedNameQuery, resolvedNameQuery.Length);

                    String resolvedService = MdnsMediatorBase.Utf8ToString(resolvedNameQuery);

                    // Note: This string is created from ASCII data so it does not need Punycode conversion to extract the string.

                    // If the name looks like it has been decorated for uniqueness assume that was in response to
                    // a mDNS uniqueness resolution.
                    String serviceBaseName = DesiredServiceName;
                    // Services are compared on their first 50 characters, the same prefix matching
                    // used for hostnames.
                    if (serviceBaseName.Length > 50)
                    {
                        serviceBaseName = serviceBaseName.Substring(0, 50);
                    }

                    bool serviceChange = ResolvedServiceName != resolvedService;
                    bool serviceIsUnique = resolvedService.StartsWith(serviceBaseName, StringComparison.Ordinal);
                    // A changed name that does not start with the desired prefix is treated as not
                    // caused by a conflict and is left unadopted.
                    if (!(serviceChange && serviceIsUnique))
                    {
                        return detected;
                    }

                    EventLogHelper.WriteEntry(string.Format("ResolvedServiceName was '{0}' now '{1}' at {2}", ResolvedServiceName, resolvedService, Environment.TickCount), EventLogEntryType.Information, EventId.Mdns);
                    ResolvedServiceName = resolvedService;

                    if (detected)
                    {
                        break;
                    }

                    // Service has changed but Hostname has not.
                    // Keep checking for a Hostname change for a while.
                    EventLogHelper.WriteEntry(string.Format("Service changed but not hostname!"), EventLogEntryType.Information, EventId.Mdns);
                    Thread.Sleep(500);
                    lastTryBecauseHostnameMissedTheChange = true;
                    detected = true;
                }
            }

            // Reached only by a break, and every break follows a detected change.
            detected = true;
            return detected;
        }

        private static bool StartLxiMdnsResponder()
        {
            // The arguments are passed straight through to the native startup; this method reads
            // only the returned error code.
            LxiMdnsError error = (LxiMdnsError) NativeMethods.mDnsStartup(0, 1000, 1);
            if (error == LxiMdnsError.MemFree)
            {
                // Don't log anything when we are out of resources, it will flood the log.
                // This is probably because the network connection is transitioning.
                // Return false so that retries are limited.
                return false;
            }
            // AlreadyRegistered counts as success, so a responder that is already running is
            // adopted.
            if (error != LxiMdnsError.Ok && error != LxiMdnsError.AlreadyRegistered)
            {
                ProcessRegistrationError(error, "LxiMdnsResponder start up");
                return false;
            }

            return true;
        }

        private void InitializeEventListenings()
        {
            // Subscribe to receive ConfigDataChanged events.
            LxiDataManager.Instance.DataChanged += DataChangedHandler;

            // Track changes to your network connection using delegate callback.
            m_lanStatusDetect = LanStatusManager_LanStatusChanged;
            // Set before subscribing, so the first LAN status callback already runs with it.
            LanStatusManager.SuppressIdentifyCallback = true;       // LAN OFF does not blink our display
            LanStatusManager.AddLanStatusNotifications(m_lanStatusDetect);

        }

        // Called whenever a LXI property changes 
        private void DataChangedHandler(object sender, DataChangedEventArgs e)
        {
            var tempArray = new byte[256];
            bool restartMdns = false;
            bool needCompleteReset = false;

            switch (e.DataId)
            {
                case LxiDataId.MdnsEnabled:
                    // Reads the new value only after the change event; disabling shuts down
                    // without reconfiguring, and the next enable restarts.
                    if (MdnsEnabled)
                    {
                        // Enabling turns mDNS on. Disabling turns mDNS off but doesn't do an mDNS Reconfigure.
                        restartMdns = true;
                    }
                    else if (m_mDnsIsRunning)
                    {
                        int mdnsError = NativeMethods.mDnsShutdown(0);
                        // The native error code is not passed on; any nonzero result is logged as
                        // Invalid.
                        if (mdnsError != 0)
                        {
                            ProcessRegistrationError(LxiMdnsError.Invalid, "Attempting mDnsShutdown");
                        }

                        m_mDnsIsRunning = false;
                    }
                    break;

                case LxiDataId.HislipPort:
                    NativeMethods.mDnsSetHiSlipPort(HISlipPortNumber);
                    restartMdns = true;
                    break;

                case LxiDataId.ScpiTelnetPort:
                    NativeMethods.mDnsSetScpiTelnetPort(ScpiTelnetPortNumber);
                    restartMdns = true;
                    break;

                case LxiDataId.MdnsServiceTypes:
                    restartMdns = true;
                    EventLogHelper.WriteEntry(string.Format("MdnsServiceTypes changed to {0}", ServiceTypes), EventLogEntryType.Information, EventId.Mdns);
                    break;

                case LxiDataId.HostName:
                    // Dropping the decorated name makes the new desired hostname be renegotiated
                    // from scratch.
                    ResolvedHostName = DesiredHostName;
                    if (MdnsEnabled)
                    {
                        needCompleteReset = true;
                    }
                    break;

                case LxiDataId.LciInProgress:
                    // A full reset happens only when LCI starts, not when it ends.
                    if (LxiDataManager.Instance.LciInProgress)
                    {
                        needCompleteReset = true;
                    }
                    break;

                case LxiDataId.Manufacturer:
                    StringToUtf8(LxiDataManager.Instance.Manufacturer, tempArray);
                    NativeMethods.mDnsSetVenderName(tempArray);
                    restartMdns = true;
                    break;

                case LxiDataId.ModelName:
                    StringToUtf8(LxiDataManager.Instance.ModelName, tempArray);
                    NativeMethods.mDnsSetModelName(tempArray);
                    restartMdns = true;
                    break;

                case LxiDataId.SerialNumber:
                    StringToUtf8(LxiDataManager.Instance.SerialNumber, tempArray);
                    NativeMethods.mDnsSetSerialNumber(tempArray);
                    restartMdns = true;
                    break;

                case LxiDataId.FirmwareRevision:
                    StringToUtf8(LxiDataManager.Instance.FirmwareRevision, tempArray);
                    NativeMethods.mDnsSetFirmwareRevision(tempArray);
                    restartMdns = true;
                    break;

                case LxiDataId.Description:
                    ResolvedServiceName = DesiredServiceName;
                    if (MdnsEnabled)
                    {
                        needCompleteReset = true;
                    }
                    break;

                default:
                    // Ignore other events.
                    break;
            }

            // Need to reset and reinitialize everything.
            if (needCompleteReset)
            {
                // A full reset already re-registers the names, so it takes priority over the
                // debounced restart.
                DoLanConfigurationInitialize();
            }
            else if (restartMdns)
            {
                if (MdnsEnabled)
                {
                    // Bursts of property changes fold into a single restart through the 100 ms
                    // timer.
                    DoDelayedMdnsRestart();
                }
            }
        }

        private void LanStatusManager_LanStatusChanged()
        {
            // LXI versions below 1.3 do not use mDNS, so LAN changes are ignored.
            if (LxiDataManager.Instance.LxiVersionNumber < 1.3)
            {
                return;
            }

            if (!MdnsEnabled)
            {
                return;
            }

            var networkConfig = new NetworkConfiguration();
            if (!networkConfig.Retrieve())
            {
                return;
            }

            // Quit early if nothing relevant has changed.
            if (networkConfig.IPAddress == m_lastIpAddress &&
                networkConfig.Ipv6GlobalAddress == m_lastIpv6Address &&
                networkConfig.Dhcp &&
                m_mDnsIsRunning)
            {
                return;
            }

            m_lastIpAddress = networkConfig.IPAddress;
            m_lastIpv6Address = networkConfig.Ipv6GlobalAddress;

            // Waiting on network connection. 
            if ((networkConfig.IPAddress == "127.0.0.1") ||
                (networkConfig.IPAddress == "0.0.0.0"))
            {
                return;
            }

            int tryCount = 3;
            if (m_mDnsIsRunning)
            {
                CheckConflictResolutionNameChange();
            }
            else
            {
                // Up to 3 attempts in a row with no delay between them; MemFree failures use up
                // attempts without being logged.
                do
                {
                    m_mDnsIsRunning = StartLxiMdnsResponder();
                    tryCount--;
                } while (!m_mDnsIsRunning && tryCount > 0);

                if (m_mDnsIsRunning)
                {
                    EventLogHelper.WriteEntry(string.Format("{0} mSec: mDNS started", Environment.TickCount), EventLogEntryType.Information, EventId.Mdns);
                }
                else
                {
                    EventLogHelper.WriteEntry(string.Format("{0} mSec: mDNS failed to start.", Environment.TickCount), EventLogEntryType.Warning, EventId.Mdns);
                }

                if (m_mDnsIsRunning)
                {
                    CheckConflictResolutionNameChange();
                }
            }
        }

        private void DoDelayedMdnsRestart()
        {
            if (m_delayedRestartTimer == null)
            {
                m_delayedRestartTimer =
                    new System.Threading.Timer(RestartMdnsTimerHandler, null, System.Threading.Timeout.Infinite,
                        System.Threading.Timeout.Infinite);
            }

            // Reschedule restart to occur again in 100 milliseconds.
            m_delayedRestartTimer.Change(100, System.Threading.Timeout.Infinite);
        }

        private void RestartMdnsTimerHandler(object notUsed)
        {
            // Disable further notifications until we actually restart mDNS.
            m_delayedRestartTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            RestartMdns();
        }

        private void RestartMdns()
        {
            MdnsServiceTypes servicesToRestart = ServiceTypes;
            if (m_mDnsIsRunning)
            {
                // Withdraw all service announcements before reconfiguring.
                SetAllLxiServiceAnnouncements(MdnsServiceTypes.None);

                LxiMdnsError error = (LxiMdnsError)NativeMethods.mDnsReconfigure();
                if (error != LxiMdnsError.Ok)
                {
                    EventLogHelper.WriteEntry(string.Format("RestartMdns: mDnsReconfigure error {0}.", error), EventLogEntryType.Warning, EventId.Mdns);
                }
            }
            else
            {
                // When mDNS is not running, a restart is the same as a LAN status change, which
                // may start the responder.
                LanStatusManager_LanStatusChanged();
            }

            // ServiceTypes can change while the restart runs; the new value is the one registered.
            if (servicesToRestart != ServiceTypes)
            {
                EventLogHelper.WriteEntry(String.Format("RestartMdns: Services to announce are {0} and were {1}", ServiceTypes, servicesToRestart), EventLogEntryType.Warning, EventId.Mdns);
            }

            RegisterLxiServicesAsync(ServiceTypes);
        }
    }
}
