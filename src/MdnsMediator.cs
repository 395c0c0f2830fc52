/*
 * Exposes the mDNS settings held by the LxiDataManager singleton through one lazily created shared
 * instance. These settings are the ports, the service-type flags, the enabled flag, and the
 * desired and resolved names. It also raises change events for the host name, the service name and
 * the HiSLIP port. The events come by two paths: the setters raise them directly when a value
 * actually changes, and DataChangedHandler raises them when the data manager reports a change to
 * one of those three items. The constructor caches the resolved names, subscribes to DataChanged,
 * and only then runs the base initialization.
 */
using System;

namespace Keysight.Ccl.Api.Lxi
{
    public class MdnsHostNameChangedEventArgs : EventArgs
    {
        public string NewHostName { get; internal set; }

        public string OldHostName { get; internal set; }
    }

    public class MdnsServiceNameChangedEventArgs : EventArgs
    {
        public string NewServiceName { get; set; }

        public string OldServiceName { get; internal set; }
    }

    public class MdnsMediator : MdnsMediatorBase
    {
        public event EventHandler<MdnsHostNameChangedEventArgs> MdnsHostNameChanged;

        public event EventHandler<MdnsServiceNameChangedEventArgs> MdnsServiceNameChanged;

        public event EventHandler MdnsHISlipPortNumberChanged;

        private LxiDataManager dataMgr;
        private static MdnsMediator mdnsClient;

        // The resolved names last seen, reported as the old names of the next change.
        private string m_resolvedHostName;
        private string m_resolvedServiceName;

        /// <summary>
        /// Builds the mediator on first access, which also runs the constructor's subscription and
        /// name setup. Later accesses return the same object until Dispose clears the field.
        /// </summary>
        public static MdnsMediator Instance
        {
            get
            {
                if (mdnsClient == null)
                {
                    mdnsClient = new MdnsMediator();
                }
                return mdnsClient;
            }
        }

        public override int ScpiTelnetPortNumber
        {
            get { return dataMgr.ScpiTelnetPort; }
            set { dataMgr.ScpiTelnetPort = value; }
        }

        public override int HISlipPortNumber
        {
            get { return dataMgr.HislipPort; }
            set
            {
                // The comparison makes the event fire only on a real change, so writing the same
                // port number again raises nothing.
                if (dataMgr.HislipPort != value)
                {
                    dataMgr.HislipPort = value;
                    if (MdnsHISlipPortNumberChanged != null)
                    {
                        MdnsHISlipPortNumberChanged(this, new EventArgs());
                    }
                }
            }
        }

        /// <summary>
        /// This is declared without override, so callers holding a MdnsMediatorBase reference go
        /// through the base property instead. Both versions store the flags in the data manager.
        /// </summary>
        public MdnsServiceTypes ServiceTypes
        {
            get { return dataMgr.MdnsServiceTypes; }
            internal set { dataMgr.MdnsServiceTypes = value; }
        }

        public override bool MdnsEnabled
        {
            get
            {
                return dataMgr.MdnsEnabled;
            }
            set
            {
                if (dataMgr.MdnsEnabled != value)
                {
                    dataMgr.MdnsEnabled = value;
                }
            }
        }

        public override string ResolvedHostName
        {
            get
            {
                return dataMgr.HostNameMdnsResolved;
            }
            internal set
            {
                if (dataMgr.HostNameMdnsResolved != value)
                {
                    // The event is raised before the new name is stored. A handler that reads
                    // ResolvedHostName still sees the old value, and the old name in the event
                    // args is read from the data manager before it is overwritten.
                    var handler = MdnsHostNameChanged;
                    if (handler != null)
                    {
                        handler(this, new MdnsHostNameChangedEventArgs 
                        { 
                            NewHostName = value,
                            OldHostName = dataMgr.HostNameMdnsResolved
                        });
                    }
                    dataMgr.HostNameMdnsResolved = value;
                }
            }
        }

        /// <summary>
        /// Resolved Lan service name based on the current conditions.
        /// </summary>
        public override string ResolvedServiceName
        {
            get
            {
                return dataMgr.ServiceNameMdnsResolved;
            }
            internal set
            {
                if (dataMgr.ServiceNameMdnsResolved != value)
                {
                    // This follows the same order as the host name setter: notify first, store
                    // second, so the old name in the args is still the stored one.
                    var handler = MdnsServiceNameChanged;
                    if (handler != null)
                    {
                        handler(this, new MdnsServiceNameChangedEventArgs 
                        { 
                            NewServiceName = value,
                            OldServiceName = dataMgr.ServiceNameMdnsResolved
                        });
                    }
                    dataMgr.ServiceNameMdnsResolved = value;
                }
            }
        }

        public override string DesiredServiceName
        {
            get
            {
                return dataMgr.Description;
            }
            set
            {
                if (dataMgr.Description != value)
                {
                    // Storing the description and then assigning ResolvedServiceName makes every
                    // change of the desired name also change the resolved name. That assignment
                    // raises MdnsServiceNameChanged if the resolved value differed.
                    dataMgr.Description = value;
                    ResolvedServiceName = value;
                }
            }
        }

        /// <summary>
        /// Only adds flags to the stored set and never removes them; it touches no native
        /// announcement. Example: stored Http with requested Lxi|HISlip gives Http|Lxi|HISlip. A
        /// request equal to the stored set is skipped by the comparison.
        /// </summary>
        public void RegisterLxiServicesAsync(MdnsServiceTypes serviceTypes)
        {
            if (ServiceTypes != serviceTypes)
            {
                ServiceTypes |= serviceTypes;
            }
        }

        /// <summary>
        /// Turns mDNS on and copies each desired name to its resolved name. Each copy raises its
        /// name-changed event only if the resolved name differed.
        /// </summary>
        public override void DoLanConfigurationInitialize()
        {
            this.MdnsEnabled = true;
            this.ResolvedHostName = this.DesiredHostName;
            this.ResolvedServiceName = this.DesiredServiceName;
        }

        public void UnregisterLxiServicesAsync()
        {
            // Resets the flags to Http alone, so this overload keeps the HTTP service, whereas the
            // base UnregisterLxiServices clears to None.
            this.ServiceTypes = MdnsServiceTypes.Http;
        }

        public void UnregisterLxiServicesAsync(MdnsServiceTypes serviceTypes)
        {
            // AND then XOR clears exactly the requested bits. Example: current Http|Lxi|HISlip,
            // request Lxi|Vxi11 gives typesToClear = Lxi, result Http|HISlip; bits not currently set
            // are ignored.
            MdnsServiceTypes typesToClear = this.ServiceTypes & serviceTypes;
            this.ServiceTypes = this.ServiceTypes ^ typesToClear;
        }

        private MdnsMediator() : base()
        {
            // dataMgr must be assigned before Initialize runs, because Initialize reaches the
            // overridden properties here and they all dereference dataMgr. The base constructor
            // runs first and uses none of them.
            dataMgr = LxiDataManager.Instance;
            // Seeding the caches from the stored values lets the first DataChanged notification
            // report a real old name.
            m_resolvedHostName = dataMgr.HostNameMdnsResolved;
            m_resolvedServiceName = dataMgr.ServiceNameMdnsResolved;
            dataMgr.DataChanged += DataChangedHandler;
            Initialize();
        }

        /// <summary>
        /// Lets code in the assembly subscribe to and unsubscribe from the HiSLIP port event.
        /// Removal needs the same delegate that was added.
        /// </summary>
        internal void AddHISlipPortNumberChangeNotification(
            EventHandler hiSlipPortNumberChangedHandler)
        {
            this.MdnsHISlipPortNumberChanged += 
                hiSlipPortNumberChangedHandler;
        }

        internal void RemoveHISlipPortNumberChangeNotification(
            EventHandler hiSlipPortNumberChangedHandler)
        {
            this.MdnsHISlipPortNumberChanged -= 
                hiSlipPortNumberChangedHandler;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Upon disposal, also dispose of our singleton instance so that
            // the next reference to Instance will result in a new instance
            // being created, and stop following the data manager.
            if (disposing && mdnsClient != null)
            {
                // This runs only on explicit disposal; the finalizer path passes false and leaves
                // both the subscription and the shared instance in place.
                dataMgr.DataChanged -= DataChangedHandler;
                mdnsClient = null;
            }
        }

        /// <summary>
        /// Keeps the cached resolved names in step with the data manager and re-raises its changes
        /// as this class's events. The old name comes from the cache because dataMgr is read for
        /// the new value.
        /// </summary>
        private void DataChangedHandler(object sender,
            DataChangedEventArgs e)
        {
            switch (e.DataId)
            {
                case LxiDataId.HostNameMdnsResolved:
                    string oldHostName = m_resolvedHostName;
                    m_resolvedHostName = dataMgr.HostNameMdnsResolved;
                    if (MdnsHostNameChanged != null)
                    {
                        MdnsHostNameChanged(this, new MdnsHostNameChangedEventArgs()
                        {
                            NewHostName = m_resolvedHostName,
                            OldHostName = oldHostName
                        });
                    }
                    break;

                case LxiDataId.ServiceNameMdnsResolved:
                    string oldServiceName = m_resolvedServiceName;
                    m_resolvedServiceName = dataMgr.ServiceNameMdnsResolved;
                    if (MdnsServiceNameChanged != null)
                    {
                        MdnsServiceNameChanged(this, new MdnsServiceNameChangedEventArgs()
                        {
                            NewServiceName = m_resolvedServiceName,
                            OldServiceName = oldServiceName
                        });
                    }
                    break;

                case LxiDataId.HislipPort:
                    if (MdnsHISlipPortNumberChanged != null)
                    {
                        // No port value is cached, so this event carries plain EventArgs with
                        // neither old nor new port.
                        MdnsHISlipPortNumberChanged(this, new EventArgs());
                    }
                    break;

                default:
                    break;
            }
        }
    }
}
