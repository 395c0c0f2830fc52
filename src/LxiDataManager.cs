#define CODE_ANALYSIS

using System;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;

namespace Keysight.Ccl.Api.Lxi
{
    /// <summary>
    /// Singleton that mirrors the instrument's LXI identity, status and settings into a native
    /// shared-data module, writes local changes back to it, and turns changes made elsewhere into
    /// background events.
    /// </summary>
    public class LxiDataManager
    {
        /// <summary>
        /// P/Invoke declarations for the native module. Every import uses Cdecl and returns an int
        /// status that callers compare with 0 or LxiDataResult.Success.
        /// </summary>
        internal abstract class NativeMethods
        {
            /// <summary>
            /// The numeric values are handed straight to and from the native side, so each one has
            /// to match its native counterpart.
            /// </summary>
            internal enum OperationId
            {
                None = 0,
                RegisterChangeListener = 1,
                Lci = 2,
                FactoryDefaults = 3,
                LanConfigurationUpdate = 4
            }

            private const CallingConvention CallConvention = CallingConvention.Cdecl;

            private const string NativeDll = "KeysightLxiUnmanaged.dll";

            // note: the following must be kept in sync with value
            //  in the native code: see LxiDynamicDataAPI.h
            //  and LxiDynamicData.cpp (MAX_CHANGED_DATA_COUNT)
            internal const int MaxChangedDataCount = 128;

            // values exchanged with the native code
            internal const int NativeFalse = 0;
            internal const int NativeTrue = 1;
            /// <summary>
            /// Returned as the status code of LxiDynamicDataGetInitialized, not through its out
            /// parameter. The constructor tests the return value for this.
            /// </summary>
            internal const int NotInitialized = 2;

            protected NativeMethods()
            {
            }

            // real methods we want to call
            [DllImport(NativeDll, CallingConvention = CallConvention)]
            internal static extern int LxiDynamicDataGetInitialized(out int initialized);

            [DllImport(NativeDll, CallingConvention = CallConvention)]
            internal static extern int LxiDynamicDataGetObtainedDhcpAddress(out int obtainedDhcpAddress);

            [DllImport(NativeDll, CallingConvention = CallConvention)]
            internal static extern int LxiDynamicDataSetObtainedDhcpAddress(int obtainedDhcpAddress);

            [DllImport(NativeDll, CallingConvention = CallConvention)]
            internal static extern int LxiDynamicDataGetObtainedDhcpV6Address(out int obtainedDhcpV6Address);

            [DllImport(NativeDll, CallingConvention = CallConvention)]
            internal static extern int LxiDynamicDataSetObtainedDhcpV6Address(int obtainedDhcpV6Address);

            [DllImport(NativeDll, CallingConvention = CallConvention)]
            internal static extern int LxiDynamicDataGetIdentify(out int identify);

            [DllImport(NativeDll, CallingConvention = CallConvention)]
            internal static extern int LxiDynamicDataSetIdentify(int identify);

            [DllImport(NativeDll, CallingConvention = CallConvention)]
            internal static extern int LxiDynamicDataInitialize(int obtainedDhcpAddress, int obtainedDhcpV6Address);

            [DllImport(NativeDll, CallingConvention = CallConvention)]
            internal static extern int LxiDynamicDataRelease();

            [DllImport(NativeDll, CallingConvention = CallConvention)]
            internal static extern int LxiDynamicDataGetLciInProgress(out int lciInProgress);

            [DllImport(NativeDll, CallingConvention = CallConvention)]
            internal static extern int LxiDynamicDataSetLciInProgress(int lciInProgress);

            [DllImport(NativeDll, CallingConvention = CallConvention)]
            internal static extern int LxiDynamicDataRegisterChangeListener(LxiDynamicDataChangeEventHandler notifyCallback);

            [DllImport(NativeDll, CallingConvention = CallConvention)]
            internal static extern int LxiDynamicDataUnregisterChangeListener();

            [DllImport(NativeDll, CallingConvention = CallConvention)]
            internal static extern int LxiDynamicDataSetServer(LxiDataServerOperationHandler operationCallout, int addServer);

            [DllImport(NativeDll, CallingConvention = CallConvention)]
            internal static extern int LxiDynamicDataGetFirmwareStatus(out int status);
            
            [DllImport(NativeDll, CallingConvention = CallConvention)]
            internal static extern int LxiDynamicDataSetMdnsServiceTypes(int types);

            [DllImport(NativeDll, CallingConvention = CallConvention)]
            internal static extern int LxiDynamicDataGetMdnsServiceTypes(out int types);           

            [DllImport(NativeDll, CallingConvention = CallConvention)]
            internal static extern int LxiDynamicDataSetFirmwareStatus(int status);

            [DllImport(NativeDll, CallingConvention = CallConvention)]
            internal static extern int LxiDynamicDataGetChangedDataId(out int dataID);

            [DllImport(NativeDll, CallingConvention = CallConvention)]
            internal static extern int LxiDynamicDataGetChangedDataInt32Value(out int value);

            [DllImport(NativeDll, CallingConvention = CallConvention)]
            internal static extern int LxiDynamicDataSetChangedDataInt32Value(int dataID, int value);

            [DllImport(NativeDll, CallingConvention = CallConvention)]
            internal static extern int LxiDynamicDataGetChangedDataRawValue(short[] value, int maxCount, out int returnedCount);

            [DllImport(NativeDll, CallingConvention = CallConvention, CharSet = CharSet.Unicode)]
            internal static extern int LxiDynamicDataGetChangedDataStringValue(StringBuilder value, int maxLength, out int returnedLength);

            [DllImport(NativeDll, CallingConvention = CallConvention)]
            internal static extern int LxiDynamicDataSetChangedDataRawValue(int dataID, short[] value, int count);

            [DllImport(NativeDll, CallingConvention = CallConvention, CharSet = CharSet.Unicode)]
            internal static extern int LxiDynamicDataSetChangedDataStringValue(int dataID, string value, int length);

            [DllImport(NativeDll, CallingConvention = CallConvention)]
            internal static extern int LxiDynamicDataDoLci();

            [DllImport(NativeDll, CallingConvention = CallConvention)]
            internal static extern int LxiDynamicDataDoFactoryDefaults();

            [DllImport(NativeDll, CallingConvention = CallConvention)]
            internal static extern int LxiDynamicDataDoLanConfigUpdate();

            [DllImport(NativeDll, CallingConvention = CallConvention, CharSet = CharSet.Unicode)]
            internal static extern void LxiDynamicDataGetLastError(StringBuilder errorMsg, int maxLength, out int returnedLength);
        }
        internal delegate void LxiDynamicDataChangeEventHandler();

        private void FireDataChangedEventProcWorker(object state)
        {
            LxiDataId dataId = (LxiDataId)state;
            // Every handler runs while holding _eventLock. A setter on another thread that
            // replaces DataChanged waits until dispatch finishes. A handler on the same thread may
            // still reassign events, because Monitor locks are reentrant.
            lock (_eventLock)
            {
                // throws an exception (stops calling other listeners) if the
                // called functions do not handle the exceptions
                if (DataChanged != null)
                {
                    // An exception from one subscriber stops the later subscribers in the
                    // invocation list, and it surfaces on a thread-pool thread.
                    this.DataChanged(this, new DataChangedEventArgs(dataId));
                }
            }
        }

        private void FireDataChangedEvent(LxiDataId dataId)
        {
            // Dispatch is queued to the thread pool so the native callback returns at once. The
            // order in which queued notifications reach handlers is not guaranteed.
            ThreadPool.QueueUserWorkItem(FireDataChangedEventProcWorker, dataId);
        }

        private void FireLanStatusChangedEventProcWorker(object unused)
        {
            lock (_eventLock)
            {
                // throws an exception (stops calling other listeners) if the
                // called functions do not handle the exceptions
                if (LanStatusChanged != null)
                {
                    this.LanStatusChanged(this, new EventArgs());
                }
            }
        }

        private void FireLanStatusChangedEvent()
        {
            // Same queuing as FireDataChangedEvent. The state argument is unused.
            ThreadPool.QueueUserWorkItem(FireLanStatusChangedEventProcWorker);
        }

        private void FireFirmwareStatusChangedEventProcWorker(object state)
        {
            // The status is boxed when queued and unboxed here, so the value handlers see is the
            // one captured when the change was handled.
            LxiFirmwareStatus firmwareStatus = (LxiFirmwareStatus)state;
            lock (_eventLock)
            {
                // throws an exception (stops calling other listeners) if the
                // called functions do not handle the exceptions
                if (FirmwareStatusChanged != null)
                {
                    this.FirmwareStatusChanged(this, new FirmwareStatusChangedEventArgs(firmwareStatus));
                }
            }
        }

        private void FireFirmwareStatusChangedEvent(LxiFirmwareStatus status)
        {
            // Queued like the other events, so a later status can reach handlers before an earlier
            // one.
            ThreadPool.QueueUserWorkItem(FireFirmwareStatusChangedEventProcWorker, status);
        }

        #region Singleton

        private static readonly LxiDataManager _instance = new LxiDataManager();

        /// <summary>
        /// Keeps the callback delegate reachable for the whole life of the singleton. The native
        /// side holds only a function pointer, and if the delegate were collected, the next native
        /// notification would call into freed memory.
        /// </summary>
        private LxiDynamicDataChangeEventHandler _lxiDynamicDataChanged;

        private LxiDataManager()
        {
            int tmpInitialized = 0;
            // Native initialization runs only when the module reports it has not been set up yet.
            // Another process sharing the module may already have done it, and the DHCP flags it
            // set then are left alone.
            if (NativeMethods.LxiDynamicDataGetInitialized(out tmpInitialized) == NativeMethods.NotInitialized)
            {
                // A failure here is only logged. Construction goes on, so later native calls can
                // fail quietly and fall back to their defaults.
                if (NativeMethods.LxiDynamicDataInitialize(0, 0) != 0)
                {
                    EventLogHelper.WriteEntry("LxiDataManager initialize of LxiDynamicData failed.",
                        EventLogEntryType.Error, EventId.CclLxiDataManagerError);
                }
            }
            // These start non-null because QuickStatusMessage compares through an instance call on
            // the stored string.
            _quickStatusMessage = string.Empty;
            _quickStatusSeverity = LxiQuickStatusSeverity.None;
            _lxiDynamicDataChanged =
                        new LxiDynamicDataChangeEventHandler(LxiDynamicDataChangeHandler);
            // This registration makes the native side call LxiDynamicDataChangeHandler on every
            // change made outside this object. If it fails, no Changed events are ever raised.
            if (NativeMethods.LxiDynamicDataRegisterChangeListener(_lxiDynamicDataChanged) != 0)
            {
                EventLogHelper.WriteEntry(
                    string.Format("LxiDataManager ctor: DataChangeListener registration failed\r\n  {0}",
                        GetLxiDynamicDataLastErrorMsg()), EventLogEntryType.Warning, EventId.CclLxiDataManagerError);
            }
            // A named mutex, so every process that opens the same name serializes LAN
            // configuration updates with this one. Created unowned.
            _lanConfigUpdateLock = Keysight.Ccl.Api.Portability.CclMutex.Create(false, "LxiLanConfigUpdateLock-{2E0E216B-DC00-4991-B6EB-58F1C23115B3}");
            // The LAN config strings start as empty, not null, to match the EmptyForNull handling
            // used when they are written.
            _lanConfigDnsServer1 = string.Empty;
            _lanConfigDnsServer2 = string.Empty;
            _lanConfigGateway = string.Empty;
            _lanConfigSubnetMask = string.Empty;
            _lanConfigIpAddress = string.Empty;
        }

        /// <summary>
        /// Finalizer. It unregisters the native listener before the delegate it points to can go
        /// away, then disposes the mutex. Once the mutex is gone, DoLanConfigurationUpdate returns
        /// Failed.
        /// </summary>
        ~LxiDataManager()
        {
            if (NativeMethods.LxiDynamicDataUnregisterChangeListener() != 0)
            {
                EventLogHelper.WriteEntry(
                    string.Format("Error unregistering change listener.\r\n  {0}",
                        GetLxiDynamicDataLastErrorMsg()), EventLogEntryType.Warning, EventId.CclLxiDataManagerError);
            }
            if (_lanConfigUpdateLock != null)
            {
                _lanConfigUpdateLock.Dispose();
                _lanConfigUpdateLock = null;
            }
        }

        #endregion

        #region Events

        private EventHandler<DataChangedEventArgs> _dataChanged;
        private EventHandler<FirmwareStatusChangedEventArgs> _firmwareStatusChanged;
        private EventHandler _lanStatusChanged;

        /// <summary>
        /// This event is fired whenever a LXI dynamic or static data is changed in the context 
        /// of an asynchronous event probable through a remote connection. The handler of the event is 
        /// invoked on a background thread so any access to the core CCL functionality must be 
        /// accounted for with locking. This event should be used for data changed by outside sources 
        /// like instrument interface communication and not for those things that the CCL code does itself. 
        /// This prevents reentrancy issues.
        /// </summary>
        public EventHandler<DataChangedEventArgs> DataChanged
        {
            get
            {
                return _dataChanged;
            }
            set
            {
                // Replacement happens under the same lock the workers hold while invoking, so a
                // handler is never swapped in the middle of a dispatch. The getter reads without
                // the lock.
                lock (_eventLock)
                {
                    _dataChanged = value;
                }
            }
        }

        /// <summary>
        /// Shared by all three events. A slow handler for one event delays dispatch and assignment
        /// of the others.
        /// </summary>
        private object _eventLock = new object();
        /// <summary>
        /// This event is fired whenever the firmware status data is
        /// reported as changed. The handler of the event is
        /// invoked on a background thread so any access to the
        /// core CCL functionality must be acounted for with locking.
        /// This event should be used for data changed by outside
        /// sources via LAN interface communication and not for those
        /// things that the CCL code does itself. This prevents
        /// reentrancy issues.
        /// </summary>
        public EventHandler<FirmwareStatusChangedEventArgs> FirmwareStatusChanged
        {
            get
            {
                return _firmwareStatusChanged;
            }
            set
            {
                lock (_eventLock)
                {
                    _firmwareStatusChanged = value;
                }
            }
        }

        /// <summary>
        /// This event is fired whenever the LAN status data is
        /// reported as changed. The handler of the event is
        /// invoked on a background thread so any access to the
        /// core CCL functionality must be acounted for with locking.
        /// This event is only fired when the Identify,
        /// ObtainedDhcpAddress, ObtainedDhcpV6Address, and
        /// LciInProgress properties are changed via the LXI
        /// dynamic data server. This event should be used for
        /// data changed by outside sources via LAN interface
        /// communication and not for those things that the CCL
        /// code does itself. This prevents reentrancy issues.
        /// </summary>
        public EventHandler LanStatusChanged
        {
            get
            {
                return _lanStatusChanged;
            }
            set
            {
                lock (_eventLock)
                {
                    _lanStatusChanged = value;
                }
            }
        }

        #endregion

        #region Server Operations

        /// <summary>
        /// This callback gets called on a background thread.  Remember to use a lock
        /// in your delegate when accessing core CCL or other variables and methods.
        /// </summary>
        public LxiDataServerOperation LciReset
        {
            get
            {
                return _lciReset;
            }
            set
            {
                // Used only by PerformOperation when the native server asks for an LCI. If this is
                // null, that request returns Failed.
                _lciReset = value;
            }
        }
        private LxiDataServerOperation _lciReset;

        /// <summary>
        /// This callback gets called on a background thread.  Remember to use a lock
        /// in your delegate when accessing core CCL or other variables and methods.
        /// </summary>
        public LxiDataServerOperation FactoryDefaultsReset
        {
            get
            {
                return _factoryDefaultsReset;
            }
            set
            {
                // If this is null, a native factory-defaults request returns Failed.
                _factoryDefaultsReset = value;
            }
        }
        private LxiDataServerOperation _factoryDefaultsReset;

        /// <summary>
        /// This callback gets called on a background thread.  Remember to use a lock
        /// in your delegate when accessing core CCL or other variables and methods.
        /// </summary>
        public LxiDataServerOperation LanConfigurationUpdate
        {
            get
            {
                return _lanConfigurationUpdate;
            }
            set
            {
                // If this is null, a native LAN-configuration request returns Failed.
                _lanConfigurationUpdate = value;
            }
        }
        private LxiDataServerOperation _lanConfigurationUpdate;

        #endregion

        #region Public static members

        /// <summary>
        /// Singleton instance
        /// </summary>
        public static LxiDataManager Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// Status severity value for the On-Screen Display
        /// </summary>
        public LxiQuickStatusSeverity QuickStatusSeverity
        {
            get
            {
                return _quickStatusSeverity;
            }
            set
            {
                // Writes to native only when the value actually changes, so setting the same
                // severity again sends no change notification.
                if (_quickStatusSeverity != value)
                {
                    _quickStatusSeverity = value;
                    SetChangedIntValue(LxiDataId.QuickStatusSeverity, (int)value);
                }
            }
        }
        private LxiQuickStatusSeverity _quickStatusSeverity;

        /// <summary>
        /// Quick status message for the On-Screen Display
        /// </summary>
        public string QuickStatusMessage
        {
            get
            {
                return _quickStatusMessage;
            }
            set
            {
                // The comparison uses the current culture and ignores case, so changing only the
                // letter case of the message is not written or announced.
                if (!string.Equals(_quickStatusMessage, value, StringComparison.CurrentCultureIgnoreCase))
                {
                    _quickStatusMessage = value;
                    SetChangedStringValue(LxiDataId.QuickStatusMessage, value);
                }
            }
        }
        private string _quickStatusMessage;

        #endregion

        #region LAN config methods

        /// <summary>
        /// This mutex serializes the updating of the LAN configuration data
        /// to ensure that no other data is written during this set (and vice versa).
        /// </summary>
        private Mutex _lanConfigUpdateLock;

        private bool _lanConfigDhcpEnabled;
        /// <summary>
        /// Unlike the stored-data properties, these setters always write through, even when the
        /// value is unchanged. DoLanConfigurationUpdate relies on that so that every field reaches
        /// the native side on each update.
        /// </summary>
        internal bool LanConfigDhcpEnabled
        {
            get
            {
                return _lanConfigDhcpEnabled;
            }
            set
            {
                // The cached field is updated first, so it changes even when the native write
                // fails. That failure is only logged.
                _lanConfigDhcpEnabled = value;
                SetChangedBoolValue(LxiDataId.LanConfigDhcpEnabled, value);
            }
        }

        private bool _lanConfigAutoDnsEnabled;
        internal bool LanConfigAutoDnsEnabled
        {
            get
            {
                return _lanConfigAutoDnsEnabled;
            }
            set
            {
                _lanConfigAutoDnsEnabled = value;
                SetChangedBoolValue(LxiDataId.LanConfigAutoDnsEnabled, value);
            }
        }

        private string _lanConfigIpAddress;
        internal string LanConfigIpAddress
        {
            get
            {
                return _lanConfigIpAddress;
            }
            set
            {
                _lanConfigIpAddress = value;
                SetChangedStringValue(LxiDataId.LanConfigIpAddress, value);
            }
        }

        private string _lanConfigGateway;
        internal string LanConfigGateway
        {
            get
            {
                return _lanConfigGateway;
            }
            set
            {
                _lanConfigGateway = value;
                SetChangedStringValue(LxiDataId.LanConfigGateway, value);
            }
        }

        private string _lanConfigSubnetMask;
        internal string LanConfigSubnetMask
        {
            get
            {
                return _lanConfigSubnetMask;
            }
            set
            {
                _lanConfigSubnetMask = value;
                SetChangedStringValue(LxiDataId.LanConfigSubnetMask, value);
            }
        }

        private string _lanConfigDnsServer1;
        internal string LanConfigDnsServer1
        {
            get
            {
                return _lanConfigDnsServer1;
            }
            set
            {
                _lanConfigDnsServer1 = value;
                SetChangedStringValue(LxiDataId.LanConfigDnsServer1, value);
            }
        }

        private string _lanConfigDnsServer2;
        internal string LanConfigDnsServer2
        {
            get
            {
                return _lanConfigDnsServer2;
            }
            set
            {
                _lanConfigDnsServer2 = value;
                SetChangedStringValue(LxiDataId.LanConfigDnsServer2, value);
            }
        }

        #endregion

        #region Public dynamic members

        /// <summary>
        /// Indicates if the firmware is active causing a lamp to blink.
        /// </summary>
        public bool Identify
        {
            get
            {
                int result = 0;
                if ((LxiDataResult)NativeMethods.LxiDynamicDataGetIdentify(out result)
                    == LxiDataResult.Success && result == NativeMethods.NativeTrue)
                {
                    return true;
                }
                return false;
            }
            set
            {
                int dataValue, readResult;

                // identify isn't stored in the LxiScript so explicitely check/use the value here
                readResult = NativeMethods.LxiDynamicDataGetIdentify(out dataValue);
                bool currentValue = (dataValue == NativeMethods.NativeTrue);
                if (readResult == (int)LxiDataResult.Success)
                {
                    // A native write happens only on a real change. The explicit change
                    // notification is sent only after the native set succeeds.
                    if (currentValue != value)
                    {
                        // The bool is sent as NativeTrue or NativeFalse, never as a marshalled
                        // bool.
                        int newValue = NativeMethods.NativeFalse;
                        if (value)
                        {
                            newValue = NativeMethods.NativeTrue;
                        }
                        if ((LxiDataResult)NativeMethods.LxiDynamicDataSetIdentify(newValue)
                            == LxiDataResult.Success)
                        {
                            SetChangedBoolValue(LxiDataId.Identify, value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Indicates if the active IP address was obtained via DHCP (true) or static, manual (false).
        /// </summary>
        public bool ObtainedDhcpAddress
        {
            get
            {
                int result = 0;
                // A failed native read is reported as false, the same as a real false.
                if ((LxiDataResult)NativeMethods.LxiDynamicDataGetObtainedDhcpAddress(out result)
                    == LxiDataResult.Success && result == NativeMethods.NativeTrue)
                {
                    return true;
                }
                return false;
            }
            set
            {
                int dataValue, readResult;

                // Same read-compare-write-notify sequence as Identify. A failed read leaves the
                // value untouched.
                readResult = NativeMethods.LxiDynamicDataGetObtainedDhcpAddress(out dataValue);
                bool currentValue = (dataValue == NativeMethods.NativeTrue);
                if (readResult == (int)LxiDataResult.Success)
                {
                    if (currentValue != value)
                    {
                        int newValue = NativeMethods.NativeFalse;
                        if (value)
                        {
                            newValue = NativeMethods.NativeTrue;
                        }
                        if ((LxiDataResult)NativeMethods.LxiDynamicDataSetObtainedDhcpAddress(newValue)
                            == LxiDataResult.Success)
                        {
                            SetChangedBoolValue(LxiDataId.ObtainedDhcpAddress, value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Indicates if the active IPV6 address was obtained via DHCP (true) or static, manual (false).
        /// </summary>
        public bool ObtainedDhcpV6Address
        {
            get
            {
                int result = 0;
                if ((LxiDataResult)NativeMethods.LxiDynamicDataGetObtainedDhcpV6Address(out result)
                    == LxiDataResult.Success && result == NativeMethods.NativeTrue)
                {
                    return true;
                }
                return false;
            }
            set
            {
                int dataValue, readResult;

                // Same read-compare-write-notify sequence as Identify.
                readResult = NativeMethods.LxiDynamicDataGetObtainedDhcpV6Address(out dataValue);
                bool currentValue = (dataValue == NativeMethods.NativeTrue);
                if (readResult == (int)LxiDataResult.Success)
                {
                    if (currentValue != value)
                    {
                        int newValue = NativeMethods.NativeFalse;
                        if (value)
                        {
                            newValue = NativeMethods.NativeTrue;
                        }
                        if ((LxiDataResult)NativeMethods.LxiDynamicDataSetObtainedDhcpV6Address(newValue)
                            == LxiDataResult.Success)
                        {
                            SetChangedBoolValue(LxiDataId.ObtainedDhcpV6Address, value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Indicates the firmware is currently performing an interactive LAN configuration.
        /// </summary>
        public bool LciInProgress
        {
            get
            {
                int result = 0;
                if ((LxiDataResult)NativeMethods.LxiDynamicDataGetLciInProgress(out result)
                    == LxiDataResult.Success && result == NativeMethods.NativeTrue)
                {
                    return true;
                }
                return false;
            }
            // Internal setter. External code can observe LCI progress but not drive it.
            internal set
            {
                int dataValue, readResult;

                // Same read-compare-write-notify sequence as Identify.
                readResult = NativeMethods.LxiDynamicDataGetLciInProgress(out dataValue);
                bool currentValue = (dataValue == NativeMethods.NativeTrue);
                if (readResult == (int)LxiDataResult.Success)
                {
                    if (currentValue != value)
                    {
                        int newValue = NativeMethods.NativeFalse;
                        if (value)
                        {
                            newValue = NativeMethods.NativeTrue;
                        }
                        if ((LxiDataResult)NativeMethods.LxiDynamicDataSetLciInProgress(newValue)
                            == LxiDataResult.Success)
                        {
                            SetChangedBoolValue(LxiDataId.LciInProgress, value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the status of the firmware. If there is an error reading the
        /// value, FirmwareStatus.Unknown is returned. If there is an error setting
        /// the value, the value does not change and no exception is thrown.
        /// </summary>
        public LxiFirmwareStatus FirmwareStatus
        {
            get
            {
                LxiFirmwareStatus result = LxiFirmwareStatus.Unknown;
                int tmpResult = (int)result;

                // A failed read returns Unknown. On success the raw int is cast without range
                // checking, so an undefined native value comes back as an out-of-range enum.
                if ((LxiDataResult)NativeMethods.LxiDynamicDataGetFirmwareStatus(out tmpResult)
                    != LxiDataResult.Success)
                {
                    return result;
                }
                result = (LxiFirmwareStatus)tmpResult;
                return result;
            }
            set
            {
                int setting = (int)LxiFirmwareStatus.Unknown;

                // The && chain runs in order: read, compare, write, notify. A failed read or an
                // unchanged value means no write happens. A failed write means no notification is
                // sent.
                if ((LxiDataResult)NativeMethods.LxiDynamicDataGetFirmwareStatus(out setting)
                    == LxiDataResult.Success && setting != (int)value
                    && (LxiDataResult)NativeMethods.LxiDynamicDataSetFirmwareStatus((int)value)
                    == LxiDataResult.Success)
                {
                    SetChangedIntValue(LxiDataId.FirmwareStatus, (int)value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the bitwise collection of service types for mDNS advertisement.
        /// If there is an error reading the value, None is returned. If there is an
        /// error setting the value, the value does not change and no exception is thrown.
        /// </summary>
        public MdnsServiceTypes MdnsServiceTypes
        {
            get
            {
                int tmpResult = (int)Lxi.MdnsServiceTypes.None;

                // A failed read returns None, which callers cannot tell apart from "no service
                // types". The int is cast to the flags enum as it is, so any bit combination is
                // passed through.
                if ((LxiDataResult)NativeMethods.LxiDynamicDataGetMdnsServiceTypes(out tmpResult)
                    != LxiDataResult.Success)
                {
                    return Lxi.MdnsServiceTypes.None;
                }
                return (MdnsServiceTypes)tmpResult;
            }
            set
            {
                int setting = (int)Lxi.MdnsServiceTypes.None;

                // Same read-compare-write-notify chain as FirmwareStatus.
                if ((LxiDataResult)NativeMethods.LxiDynamicDataGetMdnsServiceTypes(out setting)
                    == LxiDataResult.Success && setting != (int)value
                    && (LxiDataResult)NativeMethods.LxiDynamicDataSetMdnsServiceTypes((int)value)
                    == LxiDataResult.Success)
                {
                    SetChangedIntValue(LxiDataId.MdnsServiceTypes, (int)value);
                }
            }
        }

        #endregion

        #region Stored data

        /// <summary>
        /// Gets or sets the instrument model name.
        /// </summary>
        public string ModelName
        {
            get
            {
                return LxiStoredData.ModelName;
            }
            set
            {
                // Stored-data setters store and announce only on change. The store is written
                // before the notification, so a listener that reads back sees the new value.
                if (value != LxiStoredData.ModelName)
                {
                    LxiStoredData.ModelName = value;
                    SetChangedStringValue(LxiDataId.ModelName, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the instrument manufacturer.
        /// </summary>
        public string Manufacturer
        {
            get
            {
                return LxiStoredData.Manufacturer;
            }
            set
            {
                if (value != LxiStoredData.Manufacturer)
                {
                    LxiStoredData.Manufacturer = value;
                    SetChangedStringValue(LxiDataId.Manufacturer, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the instrument serial number.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public string SerialNumber
        {
            get
            {
                return LxiStoredData.SerialNumber;
            }
            set
            {
                if (value != LxiStoredData.SerialNumber)
                {
                    LxiStoredData.SerialNumber = value;
                    SetChangedStringValue(LxiDataId.SerialNumber, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the current instrument password hash.
        /// </summary>
        public string PasswordHash
        {
            get
            {
                return LxiStoredData.PasswordHash;
            }
            internal set
            {
                if (value != LxiStoredData.PasswordHash)
                {
                    LxiStoredData.PasswordHash = value;
                    SetChangedStringValue(LxiDataId.PasswordHash, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the current instrument password salt.
        /// </summary>
        public string PasswordSalt
        {
            get
            {
                return LxiStoredData.PasswordSalt;
            }
            internal set
            {
                if (value != LxiStoredData.PasswordSalt)
                {
                    LxiStoredData.PasswordSalt = value;
                    SetChangedStringValue(LxiDataId.PasswordSalt, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the factory default instrument password hash.
        /// </summary>
        public string PasswordHashDefault
        {
            get
            {
                return LxiStoredData.PasswordHashDefault;
            }
            set
            {
                if (value != LxiStoredData.PasswordHashDefault)
                {
                    LxiStoredData.PasswordHashDefault = value;
                    SetChangedStringValue(LxiDataId.PasswordHashDefault, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the factory default instrument password salt.
        /// </summary>
        public string PasswordSaltDefault
        {
            get
            {
                return LxiStoredData.PasswordSaltDefault;
            }
            set
            {
                if (value != LxiStoredData.PasswordSaltDefault)
                {
                    LxiStoredData.PasswordSaltDefault = value;
                    SetChangedStringValue(LxiDataId.PasswordSaltDefault, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets if enhanced password checking using a password hash and 
        /// password salt is enabled.
        /// </summary>
        public bool PasswordCheckingEnabled
        {
            get
            {
                return LxiStoredData.PasswordCheckingEnabled;
            }
            set
            {
                if (value != LxiStoredData.PasswordCheckingEnabled)
                {
                    LxiStoredData.PasswordCheckingEnabled = value;
                    SetChangedBoolValue(LxiDataId.PasswordCheckingEnabled, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets if the factory default enhanced password checking using a password hash and 
        /// password salt is enabled.
        /// </summary>
        public bool PasswordCheckingEnabledDefault
        {
            get
            {
                return LxiStoredData.PasswordCheckingEnabledDefault;
            }
            set
            {
                if (value != LxiStoredData.PasswordCheckingEnabledDefault)
                {
                    LxiStoredData.PasswordCheckingEnabledDefault = value;
                    SetChangedBoolValue(LxiDataId.PasswordCheckingEnabledDefault, value);
                }
            }
        }

        /// <summary>
        /// Gets the USB manufacturer id code.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public int UsbManufacturerId
        {
            get
            {
                // A fixed constant, not kept in the stored data and never sent as a change.
                return 10893;
            }
        }

        /// <summary>
        /// Gets or sets the id code for the USB model.
        /// </summary>
        public int UsbModelCode
        {
            get
            {
                return LxiStoredData.UsbModelCode;
            }
            set
            {
                if (value != LxiStoredData.UsbModelCode)
                {
                    LxiStoredData.UsbModelCode = value;
                    SetChangedIntValue(LxiDataId.UsbModelCode, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the url describing where IVI-C drivers can be downloaded.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1056:UriPropertiesShouldNotBeStrings")]
        public Uri DriverUrl
        {
            get
            {
                return LxiStoredData.DriverUrl;
            }
            set
            {
                if (value != LxiStoredData.DriverUrl)
                {
                    LxiStoredData.DriverUrl = value;
                    // The URI is sent as its string form, and the receiving handler rebuilds it as
                    // an absolute Uri. No URI is sent as not available, so receivers reload the store.
                    SetChangedStringValue(LxiDataId.DriverUrl, value == null ? null : value.ToString());
                }
            }
        }

        /// <summary>
        /// Gets or sets the description provided for the LAN configuration.
        /// </summary>
        public string Description
        {
            get
            {
                return LxiStoredData.Description;
            }
            set
            {
                if (value != LxiStoredData.Description)
                {
                    LxiStoredData.Description = value;
                    SetChangedStringValue(LxiDataId.Description, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the name that is resolved through mDNS.
        /// </summary>
        public string ServiceNameMdnsResolved
        {
            get
            {
                return LxiStoredData.ServiceNameMdnsResolved;
            }
            set
            {
                if (value != LxiStoredData.ServiceNameMdnsResolved)
                {
                    LxiStoredData.ServiceNameMdnsResolved = value;
                    SetChangedStringValue(LxiDataId.ServiceNameMdnsResolved, value);
                }
            }
        }

        /// <summary>
        /// Base name used to create hostnames for the various instrument interfaces  
        /// This should be used before the model name is used by itself.
        /// </summary>
        public string HostName
        {
            get
            {
                return LxiStoredData.HostName;
            }
            set
            {
                string newHostname = value;
                // Null and empty are both stored as empty, so the comparison below never runs on a
                // null.
                if (String.IsNullOrEmpty(value))
                {
                    newHostname = String.Empty;
                }
                // The comparison is ordinal and ignores case. For example, "Scope-1" replacing
                // "SCOPE-1" is not stored or announced, and the old casing is kept.
                if (!newHostname.Equals(LxiStoredData.HostName, StringComparison.OrdinalIgnoreCase))
                {
                    LxiStoredData.HostName = newHostname;
                    SetChangedStringValue(LxiDataId.HostName, newHostname);
                }
            }
        }

        /// <summary>
        /// Gets or sets the basename that is resolved through mDNS.
        /// </summary>
        public string HostNameMdnsResolved
        {
            get
            {
                return LxiStoredData.HostNameMdnsResolved;
            }
            set
            {
                if (value != LxiStoredData.HostNameMdnsResolved)
                {
                    LxiStoredData.HostNameMdnsResolved = value;
                    SetChangedStringValue(LxiDataId.HostNameMdnsResolved, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the instrument extension firmware loaded on top of the base instrument.
        /// </summary>
        public string Extension
        {
            get
            {
                return LxiStoredData.Extension;
            }
            set
            {
                if (value != LxiStoredData.Extension)
                {
                    LxiStoredData.Extension = value;
                    SetChangedStringValue(LxiDataId.Extension, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets if mDNS is being used to advertise LXI instrument services and protocols.
        /// </summary>
        public bool MdnsEnabled
        {
            get
            {
                return LxiStoredData.MdnsEnabled;
            }
            set
            {
                if (value != LxiStoredData.MdnsEnabled)
                {
                    LxiStoredData.MdnsEnabled = value;
                    SetChangedBoolValue(LxiDataId.MdnsEnabled, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the base instrument firmware revision.
        /// </summary>
        public string FirmwareRevision
        {
            get
            {
                return LxiStoredData.FirmwareRevision;
            }
            set
            {
                if (value != LxiStoredData.FirmwareRevision)
                {
                    LxiStoredData.FirmwareRevision = value;
                    SetChangedStringValue(LxiDataId.FirmwareRevision, value);
                }
            }
        }

        /// <summary>
        /// Gets a list of devices that are connected via the DeviceNetwork LAN interface.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public Collection<Uri> ConnectedDevices
        {
            get
            {
                return LxiStoredData.ConnectedDevices;
            }
        }

        /// <summary>
        /// Gets or sets the GPIB address to report on the instrument's GPIB interface, if implemented.
        /// </summary>
        public int GpibAddress
        {
            get
            {
                return LxiStoredData.GpibAddress;
            }
            set
            {
                if (value != LxiStoredData.GpibAddress)
                {
                    LxiStoredData.GpibAddress = value;
                    SetChangedIntValue(LxiDataId.GpibAddress, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the instrument type.
        /// </summary>
        public string InstrumentType
        {
            get
            {
                return LxiStoredData.InstrumentType;
            }
            set
            {
                if (value != LxiStoredData.InstrumentType)
                {
                    LxiStoredData.InstrumentType = value;
                    SetChangedStringValue(LxiDataId.InstrumentType, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets if a non-viarious instrument is controlling the device network. 
        /// Should be true for traditional LXI instrument firmware.
        /// </summary>
        public bool IsInstrument
        {
            get
            {
                return LxiStoredData.IsInstrument;
            }
            set
            {
                if (value != LxiStoredData.IsInstrument)
                {
                    LxiStoredData.IsInstrument = value;
                    SetChangedBoolValue(LxiDataId.IsInstrument, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets if the instrument supports LXI.
        /// </summary>
        public bool IsLxiCompliant
        {
            get
            {
                return LxiStoredData.IsLxiCompliant;
            }
            set
            {
                if (value != LxiStoredData.IsLxiCompliant)
                {
                    LxiStoredData.IsLxiCompliant = value;
                    SetChangedBoolValue(LxiDataId.IsLxiCompliant, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the LXI class (A, B, or C).
        /// </summary>
        public string LxiClass
        {
            get
            {
                return LxiStoredData.LxiClass;
            }
            set
            {
                if (value != LxiStoredData.LxiClass)
                {
                    LxiStoredData.LxiClass = value;
                    SetChangedStringValue(LxiDataId.LxiClass, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the comma-separated list of supported extensions
        /// to the defined LXI functionality.
        /// </summary>
        public string LxiExtensions
        {
            get
            {
                return LxiStoredData.LxiExtensions;
            }
            set
            {
                if (value != LxiStoredData.LxiExtensions)
                {
                    LxiStoredData.LxiExtensions = value;
                    SetChangedStringValue(LxiDataId.LxiExtensions, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the specification revision in x.y format 
        /// (like 1.4) of the LXI standard the device is compliant to.
        /// </summary>
        public string LxiVersion
        {
            get
            {
                return LxiStoredData.LxiVersion;
            }
            set
            {
                if (value != LxiStoredData.LxiVersion)
                {
                    LxiStoredData.LxiVersion = value;
                    SetChangedStringValue(LxiDataId.LxiVersion, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the port number assigned to the SCPI socket interface.
        /// </summary>
        public int ScpiSocketPort
        {
            get
            {
                return LxiStoredData.ScpiSocketPort;
            }
            set
            {
                if (value != LxiStoredData.ScpiSocketPort)
                {
                    LxiStoredData.ScpiSocketPort = value;
                    SetChangedIntValue(LxiDataId.ScpiSocketPort, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the port number assigned to the SCPI telnet interface.
        /// </summary>
        public int ScpiTelnetPort
        {
            get
            {
                return LxiStoredData.ScpiTelnetPort;
            }
            set
            {
                if (value != LxiStoredData.ScpiTelnetPort)
                {
                    LxiStoredData.ScpiTelnetPort = value;
                    SetChangedIntValue(LxiDataId.ScpiTelnetPort, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the port number assigned to the HiSLIP interface.
        /// </summary>
        public int HislipPort
        {
            get
            {
                return LxiStoredData.HislipPort;
            }
            set
            {
                if (value != LxiStoredData.HislipPort)
                {
                    LxiStoredData.HislipPort = value;
                    SetChangedIntValue(LxiDataId.HislipPort, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets if the instrument supports automatic TX/RX crossover control.
        /// </summary>
        public bool SupportsAutoMdix
        {
            get
            {
                return LxiStoredData.SupportsAutoMdix;
            }
            set
            {
                if (value != LxiStoredData.SupportsAutoMdix)
                {
                    LxiStoredData.SupportsAutoMdix = value;
                    SetChangedBoolValue(LxiDataId.SupportsAutoMdix, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets if the instrument supports a GPIB interface.
        /// </summary>
        public bool SupportsGpib
        {
            get
            {
                return LxiStoredData.SupportsGpib;
            }
            set
            {
                if (value != LxiStoredData.SupportsGpib)
                {
                    LxiStoredData.SupportsGpib = value;
                    SetChangedBoolValue(LxiDataId.SupportsGpib, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets if the instrument supports a SCPI interface.
        /// </summary>
        public bool SupportsScpi
        {
            get
            {
                return LxiStoredData.SupportsScpi;
            }
            set
            {
                if (value != LxiStoredData.SupportsScpi)
                {
                    LxiStoredData.SupportsScpi = value;
                    SetChangedBoolValue(LxiDataId.SupportsScpi, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets if the instrument supports a USB (test system interface).
        /// </summary>
        public bool SupportsUsb
        {
            get
            {
                return LxiStoredData.SupportsUsb;
            }
            set
            {
                if (value != LxiStoredData.SupportsUsb)
                {
                    LxiStoredData.SupportsUsb = value;
                    SetChangedBoolValue(LxiDataId.SupportsUsb, value);
                }
            }
        }

        /// <summary>
        /// Gets a list of descriptions of the IVI-COM drivers loaded in the instrument.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public Collection<IviSoftwareModuleDescription> IviSoftwareModuleDescriptions
        {
            get
            {
                return LxiStoredData.IviSoftwareModuleDescriptions;
            }
        }

        /// <summary>
        /// Gets or sets the LXI version number, as a floating point value.
        /// </summary>
        public double LxiVersionNumber
        {
            get
            {
                return LxiStoredData.LxiVersionNumber;
            }
            set
            {
                // Compared as an exact double, so values that differ only in the last bits still
                // count as a change.
                if (value != LxiStoredData.LxiVersionNumber)
                {
                    LxiStoredData.LxiVersionNumber = value;
                    // Doubles travel to native as strings, see SetChangedDoubleValue.
                    SetChangedDoubleValue(LxiDataId.LxiVersionNumber, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the version of the CCL software that will be channged on the web 
        /// configuration page. Useful to detect version skew between firmware and PC configs.
        /// </summary>
        public double WebpageCclVersionNumber
        {
            get
            {
                return LxiStoredData.WebpageCclVersionNumber;
            }
            set
            {
                if (value != LxiStoredData.WebpageCclVersionNumber)
                {
                    LxiStoredData.WebpageCclVersionNumber = value;
                    SetChangedDoubleValue(LxiDataId.WebpageCclVersion, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets if the static IP properties are saved.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public bool SaveStaticIpProperties
        {
            get
            {
                return LxiStoredData.SaveStaticIpProperties;
            }
            set
            {
                if (value != LxiStoredData.SaveStaticIpProperties)
                {
                    LxiStoredData.SaveStaticIpProperties = value;
                    SetChangedBoolValue(LxiDataId.SaveStaticIpProperties, value);
                }
            }
        }
        #endregion

        #region Stored data methods

        /// <summary>
        /// Updates the list of descriptions of IVI-COM drivers.
        /// </summary>
        /// <param name="iviDescriptions">The new list.</param>
        /// <returns>true if ok, false if error.</returns>
        public bool UpdateIviSoftwareModuleDescriptions(Collection<IviSoftwareModuleDescription> iviDescriptions)
        {
            // On failure the store is left as LxiStoredData decided, and no change is announced.
            bool result = LxiStoredData.UpdateIviSoftwareModuleDescriptions(iviDescriptions);
            if (!result)
            {
                string msg = String.Format("UpdateIviSoftwareModuleDescriptions: error failed to update new list of descriptions.");
                EventLogHelper.WriteEntry(msg, EventLogEntryType.Error, EventId.CclLxiDataManagerError);
            }
            else
            {
                // A collection has no scalar form, so the id is announced as having no value. The
                // receiving handler then reloads the whole store.
                SetChangedValueNotAvailable(LxiDataId.IviSoftwareModuleDescriptions);
            }
            return result;
        }

        /// <summary>
        /// Updates the list of devices connected to DeviceNetwork LAN interface.
        /// </summary>
        /// <param name="connectedDevices">The new list.</param>
        /// <returns>true iff ok</returns>
        public bool UpdateConnectedDevices(Collection<Uri> connectedDevices)
        {
            bool result = LxiStoredData.UpdateConnectedDevices(connectedDevices);
            if (!result)
            {
                string msg = String.Format("UpdateConnectedDevices: error failed to update new list of connected devices.");
                EventLogHelper.WriteEntry(msg, EventLogEntryType.Error, EventId.CclLxiDataManagerError);
            }
            else
            {
                // Same as the IVI list: the id is marked as having no value, so listeners refresh
                // from storage.
                SetChangedValueNotAvailable(LxiDataId.ConnectedDevices);
            }
            return result;
        }

        /// <summary>
        /// Saves the clear text password with a one-way hash (and salt) to obscure
        /// the password slightly.
        /// </summary>
        /// <param name="password">clear text to store as a hash.</param>
        public void SetPassword(string password)
        {
            // The hash and salt are produced and stored by LxiStoredData. They are read back
            // through the properties and then announced.
            LxiStoredData.SetPassword(password);

            // LxiScriptRefresh refreshes passwordHash before passwordSalt
            // so replicate this ordering for our notification
            SetChangedStringValue(LxiDataId.PasswordHash, PasswordHash);
            SetChangedStringValue(LxiDataId.PasswordSalt, PasswordSalt);
        }

        #endregion

        #region Server methods

        private LxiDataServerOperationHandler _lxiServerOperationHandler;

        public void SetAsLxiServer()
        {
            // Kept in a field for the same reason as _lxiDynamicDataChanged: native code holds
            // only a pointer to this delegate.
            _lxiServerOperationHandler = new LxiDataServerOperationHandler(this.PerformOperation);
            // Registers this process as the one that performs LCI, factory-default and LAN-update
            // operations for the native module. A failure is only logged.
            int result = NativeMethods.LxiDynamicDataSetServer(_lxiServerOperationHandler, NativeMethods.NativeTrue);
            if (result != 0)
            {
                EventLogHelper.WriteEntry(
                    String.Format("SetAsLxiServer: error {0}.", result),
                    EventLogEntryType.Error, EventId.CclLxiDataManagerError);
            }
        }

        public void ClearAsLxiServer()
        {
            // Calling this without an earlier SetAsLxiServer does nothing.
            if (_lxiServerOperationHandler != null)
            {
                // The same delegate instance that was registered is passed back, so native code
                // can match the registration.
                int result = NativeMethods.LxiDynamicDataSetServer(_lxiServerOperationHandler, NativeMethods.NativeFalse);
                if (result != 0)
                {
                    EventLogHelper.WriteEntry(
                        String.Format("ClearLxiServer: error {0}.", result),
                        EventLogEntryType.Error, EventId.CclLxiDataManagerError);
                }
                // Released only after native code has been told to stop using it.
                _lxiServerOperationHandler = null;
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public LxiDataResult DoLciReset()
        {
            // Asks the native module to perform an LCI. In the process registered as server, this
            // comes back through PerformOperation to LciReset.
            LxiDataResult result = (LxiDataResult)NativeMethods.LxiDynamicDataDoLci();
            if (result != LxiDataResult.Success)
            {
                EventLogHelper.WriteEntry(String.Format("DoLciReset returned error {0}", result),
                    EventLogEntryType.Warning, EventId.CclLxiDataManagerError);
            }
            return result;
        }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public LxiDataResult DoFactoryDefaultsReset()
        {
            // Native request that the registered server routes to FactoryDefaultsReset.
            LxiDataResult result = (LxiDataResult)NativeMethods.LxiDynamicDataDoFactoryDefaults();
            if (result != LxiDataResult.Success)
            {
                EventLogHelper.WriteEntry(String.Format("DoFactoryDefaultsReset returned error {0}", result),
                    EventLogEntryType.Warning, EventId.CclLxiDataManagerError);
            }
            return result;
        }
        
        /// <summary>
        /// Copies a LAN configuration page into the shared data and then triggers the native LAN
        /// update, all while holding the cross-process mutex.
        /// </summary>
        internal LxiDataResult DoLanConfigurationUpdate(ILanConfigPageData configData)
        {
            LxiDataResult result = LxiDataResult.Failed;
            // After the finalizer has disposed the mutex, updates are refused with Failed rather
            // than run unserialized.
            if (_lanConfigUpdateLock == null)
            {
                return result;
            }

            try
            {
                // while this is acquired code outside this method can't get/set
                // the dlls that are updated in this method.
                _lanConfigUpdateLock.WaitOne();

                // use the regular setters instead of the SetChanged methods because too
                // much code depends on the LxiDynamicData methods notifying of changed data
                // and we don't want to go to great lengths here to avoid this
                LanConfigDhcpEnabled = configData.IPAddressConfiguration;
                LanConfigAutoDnsEnabled = configData.DnsServerAddressConfiguration;
                // Null page values are stored as empty strings.
                LanConfigIpAddress = EmptyForNull(configData.IPAddress);
                LanConfigGateway = EmptyForNull(configData.Gateway);
                LanConfigSubnetMask = EmptyForNull(configData.SubnetMask);
                // ensure that no more than two dns servers are present
                LanConfigDnsServer1 = EmptyForNull(configData.DnsServer1);
                LanConfigDnsServer2 = EmptyForNull(configData.DnsServer2);
                // Written before the names, so the mDNS service's reaction to a name change sees
                // the new setting and does not turn a disabled mDNS back on.
                MdnsEnabled = configData.MdnsEnabled;

                // Normalize applies Unicode form C. A host name typed in decomposed form therefore
                // compares equal to the stored composed form, and is not rewritten when nothing
                // really changed.
                HostName = EmptyForNull(configData.HostName).Normalize();
                Description = EmptyForNull(configData.Description).Normalize();
                // These go through the stored-data setters, which write only on change. The LAN
                // config setters above always write.
                HislipPort = configData.HislipPort;

                // Runs only after every field has been written, so the native update sees the
                // complete new configuration.
                result = (LxiDataResult)NativeMethods.LxiDynamicDataDoLanConfigUpdate();
                if (result != LxiDataResult.Success)
                {
                    EventLogHelper.WriteEntry(String.Format("DoLanConfigUpdate returned error {0}", result),
                        EventLogEntryType.Warning, EventId.CclLxiDataManagerError);
                }
            }
            finally
            {
                // Released in finally, so an exception from a setter or from the native call
                // cannot leave other processes blocked.
                _lanConfigUpdateLock.ReleaseMutex();
            }
            return result;
        }
        #endregion

        #region Private change notification methods

        /// <summary>
        /// When true, every SetChanged method returns Success without touching native. It is set
        /// while applying a change that came from native, so that change is not echoed back. It is
        /// kept per thread, so writes that other threads make meanwhile still reach native.
        /// </summary>
        [ThreadStatic]
        private static bool _suppressSetChangedValue;

        /// <summary>
        /// Callback that the native server invokes. It returns Failed for unknown ids and for
        /// operations with no delegate. Otherwise it returns whatever the delegate returns.
        /// </summary>
        private int PerformOperation(int operationID)
        {
            int result = (int)LxiDataResult.Failed;
            // enum id must be one of the lxi as they are marshalled
            // directly into their C equivalents (an incorrect value would
            // not map correctly)
            switch (operationID)
            {
                // Runs on the native caller's thread. The delegates are documented as running on a
                // background thread.
                case (int)NativeMethods.OperationId.Lci:
                    if (this.LciReset != null)
                    {
                        result = this.LciReset();
                    }
                    break;
                case (int)NativeMethods.OperationId.FactoryDefaults:
                    if (this.FactoryDefaultsReset != null)
                    {
                        result = this.FactoryDefaultsReset();
                    }
                    break;
                case (int)NativeMethods.OperationId.LanConfigurationUpdate:
                    if (this.LanConfigurationUpdate != null)
                    {
                        result = this.LanConfigurationUpdate();
                    }
                    break;
                // RegisterChangeListener and None also end here, and return Failed.
                default:
                    break;
            }
            return result;
        }

        /// <summary>
        /// Handler for notifications of data changes outside of the
        /// CCL domain (firmware).
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "UNRESOLVED CA WARNING")]
        private void LxiDynamicDataChangeHandler()
        {
            // go and get the ID of the thing that changed
            LxiDataId changedItemID = LxiDataId.None;

            // The native module stores the id and value of the latest change. The Get* helpers
            // below read that value, so they only make sense while this handler is running.
            int tmpDataId = -1;
            int result = NativeMethods.LxiDynamicDataGetChangedDataId(out tmpDataId);
            if (result != 0)
            {
                EventLogHelper.WriteEntry("LxiDynamicDataChangeHandler: error getting changed DataId.",
                    EventLogEntryType.Warning, EventId.CclLxiDataManagerError);
            }
            else
            {
                try
                {
                    // A numeric string always parses. An id with no matching enum member becomes
                    // an undefined LxiDataId and reaches the default branch, where it is logged.
                    changedItemID = (LxiDataId)Enum.Parse(
                        typeof(LxiDataId), tmpDataId.ToString(), true /* case insensitive */);
                }
                catch (ArgumentException)
                {
                    result = (int)LxiDataResult.Failed;
                }
            }

            // Only a successfully read id is processed. When the id cannot be read, no DataChanged
            // event is raised.
            if (result == 0)
            {
                // boost speed by not autosaving while updates are occurring
                bool prevAutoSave = LxiStoredData.AutoSave;
                // Many stored-data setters may run for one change. Autosave stays off until the
                // finally block restores the previous setting.
                LxiStoredData.AutoSave = false;

                // prevents the get value events from causing setting of new values
                // because they will be the same values so it doesn't matter unless
                // the value changes between creating it and getting it
                bool prevSetChangedValue = _suppressSetChangedValue;
                // Property setters used below still update local state, but no longer write back
                // to native. The previous value is saved so a nested call restores it correctly.
                _suppressSetChangedValue = true;

                try
                {
                    switch (changedItemID)
                    {
                        #region Dynamic Data
                        // dynamic data is not in the domain of the lxi process
                        // so as long as it was set outside ... don't write it back
                        case LxiDataId.ObtainedDhcpAddress:
                        // Dynamic values live only in the native module, and the getters always
                        // read them from there. So there is nothing to cache: only
                        // LanStatusChanged is raised.
                        case LxiDataId.ObtainedDhcpV6Address:
                        case LxiDataId.Identify:
                        case LxiDataId.LciInProgress:
                            FireLanStatusChangedEvent();
                            break;

                        case LxiDataId.FirmwareStatus:
                            int tmpFWResult = (int)LxiFirmwareStatus.Unknown;
                            LxiFirmwareStatus status = LxiFirmwareStatus.Unknown;
                            // The status is read again from native rather than from the
                            // changed-value slot, so handlers get the value that is current now.
                            result = NativeMethods.LxiDynamicDataGetFirmwareStatus(out tmpFWResult);
                            if (result == (int)LxiDataResult.Success)
                            {
                                try
                                {
                                    status = (LxiFirmwareStatus)Enum.Parse(
                                        typeof(LxiFirmwareStatus), tmpFWResult.ToString(), true /* case insensitive */);
                                }
                                catch (FormatException)
                                {
                                    result = (int)LxiDataResult.Failed;
                                }
                            }
                            // An unreadable status raises no FirmwareStatusChanged event.
                            // DataChanged is still raised after the finally block.
                            if (result != (int)LxiDataResult.Success)
                            {
                                break;
                            }

                            // notify external class of the firmware status
                            FireFirmwareStatusChangedEvent(status);
                            break;
                        #endregion
                        // stored data: shouldn't be set by external clients
                        // but its possible so refresh all the attributes

                        #region Stored Data
                        case LxiDataId.PasswordHash:
                            // Going through the property is equivalent to a direct store write,
                            // because suppression blocks the write-back. The equality check only
                            // skips storing an identical value.
                            this.PasswordHash = GetChangedStringValue();
                            break;
                        case LxiDataId.PasswordSalt:
                            this.PasswordSalt = GetChangedStringValue();
                            break;
                        case LxiDataId.PasswordHashDefault:
                            this.PasswordHashDefault = GetChangedStringValue();
                            break;
                        case LxiDataId.PasswordSaltDefault:
                            this.PasswordSaltDefault = GetChangedStringValue();
                            break;
                        case LxiDataId.PasswordCheckingEnabled:
                            LxiStoredData.PasswordCheckingEnabled = GetChangedBoolValue();
                            break;
                        case LxiDataId.PasswordCheckingEnabledDefault:
                            LxiStoredData.PasswordCheckingEnabledDefault = GetChangedBoolValue();
                            break;
                        case LxiDataId.MdnsEnabled:
                            LxiStoredData.MdnsEnabled = GetChangedBoolValue();
                            break;
                        case LxiDataId.ScpiSocketPort:
                            LxiStoredData.ScpiSocketPort = GetChangedIntValue();
                            break;
                        case LxiDataId.ScpiTelnetPort:
                            LxiStoredData.ScpiTelnetPort = GetChangedIntValue();
                            break;
                        case LxiDataId.HislipPort:
                            LxiStoredData.HislipPort = GetChangedIntValue();
                            break;
                        case LxiDataId.ModelName:
                            LxiStoredData.ModelName = GetChangedStringValue();
                            break;
                        case LxiDataId.SerialNumber:
                            LxiStoredData.SerialNumber = GetChangedStringValue();
                            break;
                        case LxiDataId.Description:
                            LxiStoredData.Description = GetChangedStringValue();
                            break;
                        case LxiDataId.DriverUrl:
                            // An empty or relative string makes the Uri constructor throw a
                            // UriFormatException, which is logged and the store refreshed.
                            LxiStoredData.DriverUrl = new Uri(GetChangedStringValue(), UriKind.Absolute);
                            break;
                        case LxiDataId.Extension:
                            LxiStoredData.Extension = GetChangedStringValue();
                            break;
                        case LxiDataId.FirmwareRevision:
                            LxiStoredData.FirmwareRevision = GetChangedStringValue();
                            break;
                        case LxiDataId.GpibAddress:
                            LxiStoredData.GpibAddress = GetChangedIntValue();
                            break;
                        case LxiDataId.HostNameMdnsResolved:
                            LxiStoredData.HostNameMdnsResolved = GetChangedStringValue();
                            break;
                        case LxiDataId.InstrumentType:
                            LxiStoredData.InstrumentType = GetChangedStringValue();
                            break;
                        case LxiDataId.IsInstrument:
                            LxiStoredData.IsInstrument = GetChangedBoolValue();
                            break;
                        case LxiDataId.IsLxiCompliant:
                            LxiStoredData.IsLxiCompliant = GetChangedBoolValue();
                            break;
                        case LxiDataId.LxiClass:
                            LxiStoredData.LxiClass = GetChangedStringValue();
                            break;
                        case LxiDataId.LxiExtensions:
                            LxiExtensions = GetChangedStringValue();
                            break;
                        case LxiDataId.LxiVersion:
                            LxiStoredData.LxiVersion = GetChangedStringValue();
                            break;
                        case LxiDataId.LxiVersionNumber:
                            LxiStoredData.LxiVersionNumber = GetChangedDoubleValue();
                            break;
                        case LxiDataId.Manufacturer:
                            LxiStoredData.Manufacturer = GetChangedStringValue();
                            break;
                        case LxiDataId.QuickStatusMessage:
                            // Written to the fields directly, because the getters read the fields
                            // and never native.
                            _quickStatusMessage = GetChangedStringValue();
                            break;
                        case LxiDataId.QuickStatusSeverity:
                            // The raw int is cast without checking that it is defined.
                            _quickStatusSeverity = (LxiQuickStatusSeverity)GetChangedIntValue();
                            break;
                        case LxiDataId.SaveStaticIpProperties:
                            this.SaveStaticIpProperties = GetChangedBoolValue();
                            break;
                        case LxiDataId.ServiceNameMdnsResolved:
                            ServiceNameMdnsResolved = GetChangedStringValue();
                            break;
                        case LxiDataId.SupportsAutoMdix:
                            LxiStoredData.SupportsAutoMdix = GetChangedBoolValue();
                            break;
                        case LxiDataId.SupportsGpib:
                            this.SupportsGpib = GetChangedBoolValue();
                            break;
                        case LxiDataId.SupportsScpi:
                            this.SupportsScpi = GetChangedBoolValue();
                            break;
                        case LxiDataId.SupportsUsb:
                            this.SupportsUsb = GetChangedBoolValue();
                            break;
                        case LxiDataId.UsbModelCode:
                            this.UsbModelCode = GetChangedIntValue();
                            break;
                        case LxiDataId.WebpageCclVersion:
                            this.WebpageCclVersionNumber = GetChangedDoubleValue();
                            break;
                        case LxiDataId.HostName:
                            this.HostName = GetChangedStringValue();
                            break;
                        #endregion

                        #region LAN config data
                        case LxiDataId.LanConfigAutoDnsEnabled:
                            LanConfigAutoDnsEnabled = GetChangedBoolValue();
                            break;
                        case LxiDataId.LanConfigDhcpEnabled:
                            LanConfigDhcpEnabled = GetChangedBoolValue();
                            break;
                        case LxiDataId.LanConfigDnsServer1:
                            LanConfigDnsServer1 = GetChangedStringValue();
                            break;
                        case LxiDataId.LanConfigDnsServer2:
                            LanConfigDnsServer2 = GetChangedStringValue();
                            break;
                        case LxiDataId.LanConfigGateway:
                            LanConfigGateway = GetChangedStringValue();
                            break;
                        case LxiDataId.LanConfigIpAddress:
                            LanConfigIpAddress = GetChangedStringValue();
                            break;
                        case LxiDataId.LanConfigSubnetMask:
                            LanConfigSubnetMask = GetChangedStringValue();
                            break;
                        #endregion

                        #region Multi-values data
                        case LxiDataId.ConnectedDevices:
                        case LxiDataId.IviSoftwareModuleDescriptions:
                            // Collections cannot be sent as single values, so the whole store is
                            // reloaded from persistent storage.
                            LxiStoredData.Refresh();
                            break;
                        #endregion

                        // Ids with no local state to update. They still raise DataChanged below.
                        case LxiDataId.None:
                        case LxiDataId.ServerProcessId:
                        case LxiDataId.RegisterListener:
                        case LxiDataId.RegisterListenerProcessId:
                        case LxiDataId.MdnsServiceTypes:
                        case LxiDataId.OperationId:
                        case LxiDataId.OperationStatus:
                            break;

                        // Listed on purpose: this id is a constant here and should never change,
                        // so a change to it is logged.
                        case LxiDataId.UsbManufacturerId:
                        default:
                            {
                                EventLogHelper.WriteEntry(
                                    string.Format("LxiDynamicDataChangeHandler: unhandled change to {0}.", changedItemID.ToString()),
                                    EventLogEntryType.Warning, EventId.CclLxiDataManagerError);
                                break;
                            }
                    }
                }
                catch (Exception err) when (err is ArgumentException || err is UriFormatException)
                {
                    EventLogHelper.WriteEntry(
                        String.Format("Error getting changed value for {0}: {1}", changedItemID, err.Message),
                        EventLogEntryType.Warning, EventId.CclLxiDataManagerError);
                    LxiStoredData.Refresh();
                }
                finally
                {
                    // Restored in finally, so one failed change cannot leave autosave off or
                    // write-back suppressed for later local changes.
                    LxiStoredData.AutoSave = prevAutoSave;
                    _suppressSetChangedValue = prevSetChangedValue;
                }

                // Raised for every id that was read successfully, including ignored ids and
                // changes whose value could not be read. Listeners should treat it as "may have
                // changed".
                FireDataChangedEvent(changedItemID);
            }
        }

        /// <summary>
        /// Turns null into empty so storage never receives a null. Empty strings pass through
        /// unchanged.
        /// </summary>
        private static string EmptyForNull(string inString)
        {
            // The registry doesn't like storing nulls
            return String.IsNullOrEmpty(inString) ? string.Empty : inString;
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        private LxiDataId GetChangedDataId()
        {
            int tmpResult = -1;
            int result = NativeMethods.LxiDynamicDataGetChangedDataId(out tmpResult);
            // A failed read gives None. A successful read is cast without checking that the id is
            // defined.
            return (result == (int)LxiDataResult.Success) ? (LxiDataId)tmpResult : LxiDataId.None;
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        private bool GetChangedBoolValue()
        {
            int result = -1;
            int hrResult = NativeMethods.LxiDynamicDataGetChangedDataInt32Value(out result);
            if (hrResult == (int)LxiDataResult.Success)
            {
                // Any nonzero value is true, not only NativeTrue.
                return result != 0;
            }
            // Failure is signalled by an ArgumentException, which LxiDynamicDataChangeHandler
            // catches and answers with a full store refresh.
            throw new ArgumentException(
                String.Format("Error getting bool:\r\n  {0}.", GetLxiDynamicDataLastErrorMsg()));
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        private int GetChangedIntValue()
        {
            int result = -1;
            int hrResult = NativeMethods.LxiDynamicDataGetChangedDataInt32Value(out result);
            if (hrResult == (int)LxiDataResult.Success)
            {
                return result;
            }
            throw new ArgumentException(
                String.Format("Error getting Int:\r\n  {0}.", GetLxiDynamicDataLastErrorMsg()));
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        private double GetChangedDoubleValue()
        {
            // Doubles are exchanged as text. GetChangedStringValue throws if no value is available
            // and returns empty on a failed read. Both empty and unparsable text end up as an
            // ArgumentException.
            string resultString = GetChangedStringValue();
            double result = double.NaN;
            try
            {
                // Parses with the current culture, matching the double.ToString used in
                // SetChangedDoubleValue within the same culture.
                result = double.Parse(resultString);
            }
            catch (System.FormatException)
            {
                throw new ArgumentException(
                    String.Format("Error getting double:\r\n  {0}.", GetLxiDynamicDataLastErrorMsg()));
            }
            return result;
        }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        private string GetChangedStringValue()
        {
            // Capacity equals the native maximum, so the native side can write up to
            // MaxChangedDataCount characters.
            StringBuilder buffer = new StringBuilder(String.Empty, NativeMethods.MaxChangedDataCount);
            int length = -1;
            LxiDataResult result = LxiDataResult.Failed;
            // Checks for a value first. A value marked "not available" causes an ArgumentException
            // instead of an empty string.
            if (IsChangedValueAvailable())
            {
                result = (LxiDataResult)NativeMethods.LxiDynamicDataGetChangedDataStringValue(buffer,
                    NativeMethods.MaxChangedDataCount, out length);
            }
            else
            {
                throw new ArgumentException(
                    String.Format("Error getting string.\r\n  {0}", GetLxiDynamicDataLastErrorMsg()));
            }
            if (result == LxiDataResult.Success)
            {
                string tmpString = buffer.ToString();
                // Trimmed to the length the native side reports, so only the reported characters
                // are kept. A failed fetch returns empty instead of throwing.
                return String.IsNullOrEmpty(tmpString) ? String.Empty : tmpString.Substring(0, length);
            }
            return string.Empty;
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        private bool IsChangedValueAvailable()
        {
            // could return chars, ints or whatever ...
            short[] buffer = new short[NativeMethods.MaxChangedDataCount];
            int returnedCount = -1;
            int result = NativeMethods.LxiDynamicDataGetChangedDataRawValue(buffer, buffer.Length, out returnedCount);
            if (result != (int)LxiDataResult.Success)
            {
                EventLogHelper.WriteEntry(
                    String.Format("Error getting changed value\r\n  {0}",
                        GetLxiDynamicDataLastErrorMsg()), EventLogEntryType.Warning, EventId.CclLxiDataManagerError);
            }
            // A negative count means the value was marked not available, as
            // SetChangedValueNotAvailable does with -1.
            return result == (int)LxiDataResult.Success &&
                returnedCount >= 0;
        }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        private int SetChangedBoolValue(LxiDataId dataId, bool value)
        {
            // Suppressed writes report Success, so callers go on as if native had been updated.
            if (_suppressSetChangedValue)
            {
                return (int)LxiDataResult.Success;
            }

            int result = -1;

            // this is done instead of passing bool to extern function because .NET Service
            // is not marshalling->unmarshalling 'true' to '1'
            if (value)
            {
                result = NativeMethods.LxiDynamicDataSetChangedDataInt32Value((int)dataId, NativeMethods.NativeTrue);
            }
            else
            {
                result = NativeMethods.LxiDynamicDataSetChangedDataInt32Value((int)dataId, NativeMethods.NativeFalse);
            }
            if (result != (int)LxiDataResult.Success)
            {
                EventLogHelper.WriteEntry(
                    String.Format("Error setting bool {0}\r\n  {1}",
                        dataId, GetLxiDynamicDataLastErrorMsg()), EventLogEntryType.Warning, EventId.CclLxiDataManagerError);
            }
            return result;
        }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        private int SetChangedIntValue(LxiDataId dataId, int value)
        {
            if (_suppressSetChangedValue)
            {
                return (int)LxiDataResult.Success;
            }

            int result = NativeMethods.LxiDynamicDataSetChangedDataInt32Value((int)dataId, value);
            if (result != (int)LxiDataResult.Success)
            {
                EventLogHelper.WriteEntry(
                    String.Format("Error setting int {0}\r\n  {1}",
                            dataId, GetLxiDynamicDataLastErrorMsg()), EventLogEntryType.Warning, EventId.CclLxiDataManagerError);
            }
            return result;
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        private int SetChangedDoubleValue(LxiDataId dataId, double value)
        {
            if (_suppressSetChangedValue)
            {
                return (int)LxiDataResult.Success;
            }

            // Sent as the current-culture string. For example, 1.4 becomes "1.4", or "1,4" where
            // the comma is the decimal separator. Readers must parse with the same culture.
            int result = SetChangedStringValue(dataId, value.ToString());
            if (result != (int)LxiDataResult.Success)
            {
                EventLogHelper.WriteEntry(
                    String.Format("Error setting double {0}\r\n  {1}",
                        dataId, GetLxiDynamicDataLastErrorMsg()), EventLogEntryType.Warning, EventId.CclLxiDataManagerError);
            }
            return result;
        }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        private int SetChangedStringValue(LxiDataId dataId, string value)
        {
            if (_suppressSetChangedValue)
            {
                return (int)LxiDataResult.Success;
            }

            int result = -1;
            // passing null to the DLL would cause Unicode native driver to access violation
            // its a check we should be doing inside the dll too, but it doesn't hurt
            if (value == null ||
                    value.Length >= NativeMethods.MaxChangedDataCount)
            {
                result = SetChangedValueNotAvailable(dataId);
            }
            else
            {
                // do a normal set string
                result = NativeMethods.LxiDynamicDataSetChangedDataStringValue((int)dataId, value, value.Length);
            }
            if (result != (int)LxiDataResult.Success)
            {
                EventLogHelper.WriteEntry(String.Format("Error setting string {0}\r\n  {1}",
                    dataId, GetLxiDynamicDataLastErrorMsg()), EventLogEntryType.Warning, EventId.CclLxiDataManagerError);
            }
            return result;
        }
        #endregion

        #region Private utility methods
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        private int SetChangedValueNotAvailable(LxiDataId dataId)
        {
            // A null buffer with count -1 marks the id as having no value. Readers see a negative
            // count from IsChangedValueAvailable.
            return NativeMethods.LxiDynamicDataSetChangedDataRawValue((int)dataId, null, -1);
        }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        private string GetLxiDynamicDataLastErrorMsg()
        {
            // The error text is limited to MaxChangedDataCount characters.
            StringBuilder errorMsg = new StringBuilder(NativeMethods.MaxChangedDataCount);
            int actualLength;

            NativeMethods.LxiDynamicDataGetLastError(errorMsg, NativeMethods.MaxChangedDataCount, out actualLength);

            string result = String.Empty;
            // Zero or a negative length gives an empty string, so log messages simply show no
            // detail.
            if (actualLength > 0)
            {
                result = errorMsg.ToString();
                result = result.Substring(0, actualLength);
            }
            return result;
        }
        #endregion
    }
}
