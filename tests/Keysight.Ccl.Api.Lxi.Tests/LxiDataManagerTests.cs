/*
 * Exercises the process-wide LxiDataManager singleton: stored properties that survive a reload of
 * LxiStoredData, dynamic LAN values with their events, server operations that reach delegates only
 * while this process is registered as the LXI server, driver URL handling, quick status, list
 * updates and long strings. Change events arrive on background threads, so each test records them
 * in concurrent queues or counters and polls with TestSupport.WaitUntil rather than asserting at
 * once. The manager is shared by every test in the collection, so handlers are detached and
 * changed values restored in finally blocks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;
using Xunit;

namespace Keysight.Ccl.Api.Lxi.Tests
{
    /// <summary>
    /// Membership in the shared collection keeps these tests from running in parallel with the
    /// other classes that touch the same singletons.
    /// </summary>
    [Collection(InstrumentProcess.Name)]
    public class LxiDataManagerTests
    {
        /// <summary>
        /// Every test instance gets the same manager object, so values set here stay visible to the
        /// other test classes.
        /// </summary>
        private readonly LxiDataManager _mgr = LxiDataManager.Instance;

        /// <summary>
        /// Subscribes a handler that queues the id of each changed item and hands the handler back
        /// through the out parameter so the caller can detach it in finally; the queue is
        /// concurrent because the event can fire on another thread.
        /// </summary>
        private ConcurrentQueue<LxiDataId> RecordDataChanges(out EventHandler<DataChangedEventArgs> handler)
        {
            ConcurrentQueue<LxiDataId> seen = new ConcurrentQueue<LxiDataId>();
            handler = (sender, e) => seen.Enqueue(e.DataId);
            _mgr.DataChanged += handler;
            return seen;
        }

        [Fact]
        public void StoredPropertiesPersistAndAnnounceChanges()
        {
            EventHandler<DataChangedEventArgs> handler;
            ConcurrentQueue<LxiDataId> seen = RecordDataChanges(out handler);
            // A random eight-character suffix means the assertion cannot pass on a model name left
            // over from an earlier run.
            string model = "Model-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Picks an address different from the current one (8 if it is already 7, else 7), so
            // the assignment is always a real change.
            int gpibAddress = _mgr.GpibAddress == 7 ? 8 : 7;
            // Flipping the current value likewise guarantees a change.
            bool supportsUsb = !_mgr.SupportsUsb;
            try
            {
                _mgr.ModelName = model;
                _mgr.GpibAddress = gpibAddress;
                _mgr.SupportsUsb = supportsUsb;

                // Reloading the stored data before reading shows the values were persisted, not
                // just held in memory.
                LxiStoredData.Refresh();
                Assert.Equal(model, _mgr.ModelName);
                Assert.Equal(gpibAddress, _mgr.GpibAddress);
                Assert.Equal(supportsUsb, _mgr.SupportsUsb);
                // The three events can lag behind the setters, so the test polls up to the default
                // five seconds until all three ids have been seen.
                Assert.True(TestSupport.WaitUntil(() =>
                    seen.Contains(LxiDataId.ModelName) && seen.Contains(LxiDataId.GpibAddress) && seen.Contains(LxiDataId.SupportsUsb)));
            }
            finally
            {
                _mgr.DataChanged -= handler;
            }
        }

        [Fact]
        public void DynamicLanDataReadsBackAndRaisesItsEvents()
        {
            int lanStatusChanges = 0;
            ConcurrentQueue<LxiFirmwareStatus> statuses = new ConcurrentQueue<LxiFirmwareStatus>();
            EventHandler lanHandler = (sender, e) => lanStatusChanges++;
            EventHandler<FirmwareStatusChangedEventArgs> firmwareHandler = (sender, e) => statuses.Enqueue(e.Status);
            _mgr.LanStatusChanged += lanHandler;
            _mgr.FirmwareStatusChanged += firmwareHandler;
            MdnsServiceTypes types = _mgr.MdnsServiceTypes;
            // The status is made by casting 3 to the enum rather than by naming a member.
            LxiFirmwareStatus running = (LxiFirmwareStatus)3;
            try
            {
                // Turning Identify on alters the LAN status, which the test observes through
                // LanStatusChanged.
                _mgr.Identify = true;
                Assert.True(_mgr.Identify);
                Assert.True(TestSupport.WaitUntil(() => lanStatusChanges > 0));

                // Setting Unknown first makes the next assignment a change away from Unknown.
                _mgr.FirmwareStatus = LxiFirmwareStatus.Unknown;
                _mgr.FirmwareStatus = running;
                Assert.Equal(running, _mgr.FirmwareStatus);
                Assert.True(TestSupport.WaitUntil(() => statuses.Contains(running)));

                // MdnsServiceTypes is combined with a bitwise OR, so the read-back must equal the
                // union of the old set and ScpiTelnet.
                _mgr.MdnsServiceTypes = types | MdnsServiceTypes.ScpiTelnet;
                Assert.Equal(types | MdnsServiceTypes.ScpiTelnet, _mgr.MdnsServiceTypes);
            }
            finally
            {
                // Resets all three values and detaches both handlers so later tests start from the
                // same state.
                _mgr.Identify = false;
                _mgr.FirmwareStatus = LxiFirmwareStatus.Unknown;
                _mgr.MdnsServiceTypes = types;
                _mgr.LanStatusChanged -= lanHandler;
                _mgr.FirmwareStatusChanged -= firmwareHandler;
            }
        }

        [Fact]
        public void ServerOperationsReachTheRegisteredServerOnly()
        {
            int lciResets = 0;
            // The delegate counts its calls and returns 5, which DoLciReset hands back cast to
            // LxiDataResult.
            _mgr.LciReset = () => { lciResets++; return 5; };
            // Only after registering as the LXI server do the Do… calls reach the delegates.
            _mgr.SetAsLxiServer();
            try
            {
                Assert.Equal((LxiDataResult)5, _mgr.DoLciReset());
                Assert.Equal(1, lciResets);
                // A server without a delegate for the operation fails it.
                _mgr.FactoryDefaultsReset = null;
                Assert.Equal(LxiDataResult.Failed, _mgr.DoFactoryDefaultsReset());
            }
            finally
            {
                // Unregistering in finally keeps a failed assertion from leaving this process
                // registered for the next test.
                _mgr.ClearAsLxiServer();
            }

            // Once unregistered, the call fails without invoking the delegate, so the counter is
            // still 1.
            Assert.Equal(LxiDataResult.Failed, _mgr.DoLciReset());
            Assert.Equal(1, lciResets);
        }

        [Fact]
        public void DriverUrlCanBeClearedAndUnusableChangesAreSkipped()
        {
            Uri custom = new Uri("http://drivers.example/scope");
            _mgr.DriverUrl = custom;
            Assert.Equal(custom, _mgr.DriverUrl);
            // No URL reads back as the default one.
            _mgr.DriverUrl = null;
            Assert.NotEqual(custom, _mgr.DriverUrl);
            // Whatever the default URL is, it is absolute.
            Assert.True(_mgr.DriverUrl.IsAbsoluteUri);

            // Another process publishes an empty URL: the change is skipped, not thrown.
            Assert.Equal(0, LxiDataManager.NativeMethods.LxiDynamicDataSetChangedDataStringValue((int)LxiDataId.DriverUrl, string.Empty, 0));
            // The URL still reads back absolute, so the empty value was not taken over.
            Assert.True(_mgr.DriverUrl.IsAbsoluteUri);
        }

        [Fact]
        public void QuickStatusIsAnnounced()
        {
            EventHandler<DataChangedEventArgs> handler;
            ConcurrentQueue<LxiDataId> seen = RecordDataChanges(out handler);
            try
            {
                // The severity is a cast of 2 rather than a named member.
                _mgr.QuickStatusSeverity = (LxiQuickStatusSeverity)2;
                // Clearing the message first means the following GUID-based text is a change
                // however the message stood before.
                _mgr.QuickStatusMessage = null;
                _mgr.QuickStatusMessage = "Calibrating " + Guid.NewGuid();
                Assert.Equal((LxiQuickStatusSeverity)2, _mgr.QuickStatusSeverity);
                Assert.True(TestSupport.WaitUntil(() =>
                    seen.Contains(LxiDataId.QuickStatusMessage) && seen.Contains(LxiDataId.QuickStatusSeverity)));
            }
            finally
            {
                _mgr.DataChanged -= handler;
            }
        }

        [Fact]
        public void IviModulesAndConnectedDevicesAreStored()
        {
            // One module has a comment and one does not; after the reload the missing comment
            // reads back as an empty string, which gives "AgScopeC:".
            Assert.True(_mgr.UpdateIviSoftwareModuleDescriptions(new Collection<IviSoftwareModuleDescription>
            {
                new IviSoftwareModuleDescription("AgScope", "IVI-COM driver"),
                new IviSoftwareModuleDescription("AgScopeC")
            }));
            Assert.True(_mgr.UpdateConnectedDevices(new Collection<Uri> { new Uri("http://scope-1.local/device0") }));

            LxiStoredData.Refresh();
            Assert.Equal(new[] { "AgScope:IVI-COM driver", "AgScopeC:" },
                _mgr.IviSoftwareModuleDescriptions.Select(d => d.Name + ":" + d.Comment));
            Assert.Equal(new Uri("http://scope-1.local/device0"), Assert.Single(_mgr.ConnectedDevices));

            // A null list still reports success and leaves the connected devices empty.
            Assert.True(_mgr.UpdateConnectedDevices(null));
            Assert.Empty(_mgr.ConnectedDevices);
        }

        [Fact]
        public void LongStringTravelsAsNotAvailableAndTheStoreKeepsIt()
        {
            EventHandler<DataChangedEventArgs> handler;
            ConcurrentQueue<LxiDataId> seen = RecordDataChanges(out handler);
            // 127 'd' characters plus a 36-character GUID make 163 characters; the event must
            // still arrive and the read-back must return all of them.
            string description = new string('d', 127) + Guid.NewGuid();
            string before = _mgr.Description;
            try
            {
                _mgr.Description = description;
                Assert.True(TestSupport.WaitUntil(() => seen.Contains(LxiDataId.Description)));
                Assert.Equal(description, _mgr.Description);
            }
            finally
            {
                _mgr.DataChanged -= handler;
                // Restores the description read before the test.
                _mgr.Description = before;
            }
        }
    }
}
