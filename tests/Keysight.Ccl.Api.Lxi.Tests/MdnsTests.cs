/*
 * Checks the mDNS side of the library: the client MdnsMediator singleton with its service set,
 * ports and names; the chain that carries resolved names from LxiDataManager to the mediator's
 * events; the default name builders; Punycode encoding; and the server-side mediator that drives
 * the native responder through NativeMethods. The server tests first turn mDNS on with LXI version
 * 1.5, then poll with TestSupport.WaitUntil because announcements and renames happen on background
 * timers. Values that later tests rely on are put back in finally blocks.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Keysight.Ccl.Api.SystemManagement;
using Xunit;

namespace Keysight.Ccl.Api.Lxi.Tests
{
    /// <summary>
    /// Shares the instrument-process collection because the mediators and the manager are
    /// process-wide singletons.
    /// </summary>
    [Collection(InstrumentProcess.Name)]
    public class MdnsTests
    {
        private readonly LxiDataManager _mgr = LxiDataManager.Instance;

        /// <summary>
        /// Passes a 256-byte buffer and its length to a native getter, then decodes the filled
        /// buffer as UTF-8 into a string.
        /// </summary>
        private static string ResponderName(Action<byte[], int> get)
        {
            byte[] buffer = new byte[256];
            get(buffer, buffer.Length);
            return MdnsMediatorBase.Utf8ToString(buffer);
        }

        private static MdnsServiceTypes Announced()
        {
            // Reads the service set currently announced, which server tests compare with the
            // configured set.
            return MdnsMediatorBase.GetCurrentLxiServices();
        }

        [Fact]
        public void ClientMediatorKeepsServicesPortsAndNames()
        {
            MdnsMediator mediator = MdnsMediator.Instance;
            MdnsServiceTypes before = mediator.ServiceTypes;
            try
            {
                // Starting from Http|Lxi makes each later expected set a simple union or
                // difference.
                mediator.ServiceTypes = MdnsServiceTypes.Http | MdnsServiceTypes.Lxi;
                // Registering Vxi11 adds it; the second call registers Lxi again and, being
                // already present, leaves the set unchanged.
                mediator.RegisterLxiServicesAsync(MdnsServiceTypes.Vxi11);
                Assert.Equal(MdnsServiceTypes.Http | MdnsServiceTypes.Lxi | MdnsServiceTypes.Vxi11, mediator.ServiceTypes);
                mediator.RegisterLxiServicesAsync(MdnsServiceTypes.Lxi);
                Assert.Equal(MdnsServiceTypes.Http | MdnsServiceTypes.Lxi | MdnsServiceTypes.Vxi11, mediator.ServiceTypes);
                // Lxi is removed, while HISlip was never in the set, so removing it has no effect
                // and Http|Vxi11 remain.
                mediator.UnregisterLxiServicesAsync(MdnsServiceTypes.Lxi | MdnsServiceTypes.HISlip);
                Assert.Equal(MdnsServiceTypes.Http | MdnsServiceTypes.Vxi11, mediator.ServiceTypes);
                // The call with no argument removes Vxi11 but leaves Http in place.
                mediator.UnregisterLxiServicesAsync();
                Assert.Equal(MdnsServiceTypes.Http, mediator.ServiceTypes);

                int portChanges = 0;
                EventHandler portHandler = (sender, e) => portChanges++;
                mediator.MdnsHISlipPortNumberChanged += portHandler;
                // Adding one guarantees a new port; the count is asserted right after detaching
                // with no wait, so the event is raised during the setter.
                mediator.HISlipPortNumber = mediator.HISlipPortNumber + 1;
                mediator.MdnsHISlipPortNumberChanged -= portHandler;
                Assert.True(portChanges > 0);

                int socketPort = _mgr.ScpiSocketPort;
                // The telnet port set on the mediator writes through to the manager's
                // ScpiTelnetPort and leaves ScpiSocketPort unchanged.
                mediator.ScpiTelnetPortNumber = 5030;
                Assert.Equal(5030, _mgr.ScpiTelnetPort);
                Assert.Equal(socketPort, _mgr.ScpiSocketPort);

                string newName = null;
                EventHandler<MdnsServiceNameChangedEventArgs> nameHandler = (sender, e) => newName = e.NewServiceName;
                mediator.MdnsServiceNameChanged += nameHandler;
                // A GUID suffix makes the name new, so it resolves as desired and the change event
                // reports it.
                mediator.DesiredServiceName = "Bench " + Guid.NewGuid();
                mediator.MdnsServiceNameChanged -= nameHandler;
                Assert.Equal(mediator.DesiredServiceName, mediator.ResolvedServiceName);
                Assert.Equal(mediator.DesiredServiceName, newName);

                _mgr.Manufacturer = "Acme";
                _mgr.ModelName = "M1000";
                _mgr.InstrumentType = "Oscilloscope";
                _mgr.SerialNumber = "SN12345";
                // The default service name is built as "manufacturer model type - serial" from the
                // manager's values, and the default host name follows the adapter's host name.
                mediator.SetFactoryDefaultNames();
                Assert.Equal("Acme M1000 Oscilloscope - SN12345", mediator.DesiredServiceName);
                NetworkConfiguration adapter = new NetworkConfiguration();
                adapter.Retrieve();
                Assert.Equal(adapter.HostName, mediator.DesiredHostName);
                Assert.Equal(mediator.DesiredHostName, mediator.ResolvedHostName);
            }
            finally
            {
                mediator.ServiceTypes = before;
                // The ports are reset to fixed values rather than to values read before the test.
                mediator.HISlipPortNumber = 4880;
                mediator.ScpiTelnetPortNumber = 5024;
            }
        }

        [Fact]
        public void ClientMediatorReportsThePreviousNamesUntilDisposed()
        {
            MdnsMediator mediator = MdnsMediator.Instance;
            ConcurrentQueue<string[]> hostChanges = new ConcurrentQueue<string[]>();
            ConcurrentQueue<string[]> serviceChanges = new ConcurrentQueue<string[]>();
            // Each handler stores the old and new name of every change as a pair, in arrival
            // order.
            mediator.MdnsHostNameChanged += (sender, e) => hostChanges.Enqueue(new[] { e.OldHostName, e.NewHostName });
            mediator.MdnsServiceNameChanged += (sender, e) => serviceChanges.Enqueue(new[] { e.OldServiceName, e.NewServiceName });
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            foreach (string step in new[] { "first-", "second-" })
            {
                // Each step sets both resolved names and waits until both new values have reached
                // the mediator's events.
                _mgr.HostNameMdnsResolved = step + id;
                _mgr.ServiceNameMdnsResolved = step + "service " + id;
                Assert.True(TestSupport.WaitUntil(() => hostChanges.Any(c => c[1] == step + id)
                    && serviceChanges.Any(c => c[1] == step + "service " + id)));
            }

            // Each change reports the name before it as the old one.
            foreach (ConcurrentQueue<string[]> changes in new[] { hostChanges, serviceChanges })
            {
                string[][] seen = changes.ToArray();
                for (int i = 1; i < seen.Length; i++)
                {
                    // The old name of each change must equal the new name of the one before it.
                    Assert.Equal(seen[i - 1][1], seen[i][0]);
                }
            }

            // A disposed mediator no longer follows the data manager; the next Instance does.
            mediator.Dispose();
            // After Dispose, Instance returns a new mediator rather than the disposed one.
            MdnsMediator next = MdnsMediator.Instance;
            Assert.NotSame(mediator, next);
            int before = hostChanges.Count;
            bool nextSawIt = false;
            next.MdnsHostNameChanged += (sender, e) => nextSawIt = true;
            _mgr.HostNameMdnsResolved = "third-" + id;
            Assert.True(TestSupport.WaitUntil(() => nextSawIt));
            // The disposed mediator's handler received nothing, so its queue length is unchanged.
            Assert.Equal(before, hostChanges.Count);
        }

        [Fact]
        public void DefaultNamesFitTheirLimits()
        {
            _mgr.Manufacturer = "Acme";
            // The serial is 66 characters. "Acme M1000 Oscilloscope - " takes 26, leaving 37 of
            // the 63, which are filled from the end of the serial, so only sevens follow the dash.
            string serial = "SERIAL" + new string('7', 60);
            string serviceName = MdnsMediatorBase.BuildLxiDefaultServiceName("Oscilloscope", "M1000", serial);
            Assert.Equal(63, serviceName.Length);
            Assert.StartsWith("Acme M1000 Oscilloscope - 7", serviceName);
            // A model too long for the budget takes the whole serial, and no more.
            Assert.Equal("Acme " + new string('M', 60) + " Oscilloscope - ",
                MdnsMediatorBase.BuildLxiDefaultServiceName("Oscilloscope", new string('M', 60), "SN1"));

            _mgr.ModelName = "MX12345678";
            _mgr.SerialNumber = "SN12345";
            // The model MX12345678 contributes its first seven characters and the serial SN12345
            // its last five, giving the 15-character name.
            Assert.Equal("K-MX12345-12345", MdnsMediatorBase.BuildLxiDefaultHostName());
            _mgr.SerialNumber = "123";
            // With the three-character serial 123, both parts fall back to fixed placeholders,
            // even though the model is unchanged.
            Assert.Equal("K-NoModel-NoSer", MdnsMediatorBase.BuildLxiDefaultHostName());
            // Restores the serial the other tests use.
            _mgr.SerialNumber = "SN12345";
        }

        [Fact]
        public void PunycodeEncodesOnlyNonAsciiNames()
        {
            // Plain ASCII passes through unchanged, dots and spaces included, and the empty string
            // stays empty.
            Assert.Equal("My Scope.local", Punycode.ToAscii("My Scope.local"));
            Assert.Equal(string.Empty, Punycode.ToAscii(string.Empty));
            // Non-ASCII input gets the "xn--" prefix; the ASCII letters come first, followed by a
            // hyphen and the encoded positions of the rest.
            Assert.Equal("xn--Bcher-kva", Punycode.ToAscii("Bücher"));
            // With no ASCII letters there is no separating hyphen, only the encoded part.
            Assert.Equal("xn--tda", Punycode.ToAscii("ü"));
            // The whole name, spaces included, is encoded as one label.
            Assert.Equal("xn--ncd Scope 5 - SN12-7ob7xlexg", Punycode.ToAscii("Ünïcödé Scope 5 - SN12"));
            // A 6,000-character input that mixes surrogate pairs is only checked for the prefix,
            // showing that long input and characters outside the BMP are encoded without throwing.
            Assert.StartsWith("xn--", Punycode.ToAscii(string.Concat(Enumerable.Repeat("\u00e9\U0001F600x", 2000))));
        }

        [Fact]
        public void ServiceSideAnnouncesAndFollowsTheData()
        {
            // Version 1.5, mDNS on and the full service set are the conditions for the server side
            // to announce anything.
            _mgr.LxiVersionNumber = 1.5;
            _mgr.MdnsEnabled = true;
            _mgr.MdnsServiceTypes = TestSupport.InstrumentServices;
            MdnsMediatorServerSide server = MdnsMediatorServerSide.Instance;
            try
            {
                // Polls until the announced services match the configured set.
                Assert.True(TestSupport.WaitUntil(() => Announced() == TestSupport.InstrumentServices));
                Assert.Equal((int)LxiMdnsError.Ok, NativeMethods.mDnsReconfigure());
                // The responder holds the Punycode ASCII form of the resolved names, not the raw
                // strings.
                Assert.Equal(Punycode.ToAscii(server.ResolvedHostName), ResponderName(NativeMethods.mDnsGetResolvedHostname));
                Assert.Equal(Punycode.ToAscii(server.ResolvedServiceName), ResponderName(NativeMethods.mDnsGetResolvedServiceName));

                string hostName = "lxi-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // A new host name set on the manager reaches the responder in the background.
                _mgr.HostName = hostName;
                Assert.True(TestSupport.WaitUntil(() => ResponderName(NativeMethods.mDnsGetResolvedHostname) == hostName));

                // Narrowing the service set is followed by the announcements.
                _mgr.MdnsServiceTypes = MdnsServiceTypes.Lxi | MdnsServiceTypes.HISlip;
                Assert.True(TestSupport.WaitUntil(() => Announced() == (MdnsServiceTypes.Lxi | MdnsServiceTypes.HISlip)));

                // The responder renames the host after a conflict; the watch adopts the name.
                byte[] decorated = new byte[256];
                // Writing a renamed host name straight into the responder simulates the rename it
                // makes after a name conflict.
                MdnsMediatorBase.StringToUtf8(hostName + "-2", decorated);
                NativeMethods.mDnsSetResolvedHostname(decorated);
                // The watch runs on a timer, so this wait allows ten seconds instead of five.
                Assert.True(TestSupport.WaitUntil(() => server.ResolvedHostName == hostName + "-2", 10000));
            }
            finally
            {
                _mgr.MdnsServiceTypes = TestSupport.InstrumentServices;
            }
        }

        [Fact]
        public void ServiceSideStopsTheResponderWhenMdnsIsDisabled()
        {
            _mgr.LxiVersionNumber = 1.5;
            _mgr.MdnsEnabled = true;
            MdnsMediatorServerSide server = MdnsMediatorServerSide.Instance;
            try
            {
                // Reconfigure reports Ok while the responder is running and Invalid once mDNS is
                // disabled.
                Assert.True(TestSupport.WaitUntil(() => NativeMethods.mDnsReconfigure() == (int)LxiMdnsError.Ok));
                _mgr.MdnsEnabled = false;
                Assert.True(TestSupport.WaitUntil(() => NativeMethods.mDnsReconfigure() == (int)LxiMdnsError.Invalid));
            }
            finally
            {
                _mgr.MdnsEnabled = true;
            }
            // After mDNS is turned back on, the responder must report Ok again so later tests find
            // it running.
            Assert.True(TestSupport.WaitUntil(() => NativeMethods.mDnsReconfigure() == (int)LxiMdnsError.Ok));
        }
    }
}
