/*
 * Exercises LanStatusManager and two helpers inside the live process: LAN status from the real
 * adapter, starting and stopping identify, status callbacks, the LAN reset flag, the PAL DLL
 * version check and the DHCP timer. The class belongs to the InstrumentProcess collection, so
 * these tests do not run in parallel with others in that collection; this matters because they
 * share the data manager singleton and LanStatusManager's static callback list. Each test that
 * adds a callback or handler, or turns on identify or reset, undoes it in finally, so a failed
 * assertion does not leave that state behind for later tests.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using Keysight.Ccl.Api.SystemManagement;
using Xunit;

namespace Keysight.Ccl.Api.Lxi.Tests
{
    [Collection(InstrumentProcess.Name)]
    public class LanStatusManagerTests
    {
        /// <summary>
        /// This is the shared singleton, so writes made through it are seen by every test in the
        /// process.
        /// </summary>
        private readonly LxiDataManager _mgr = LxiDataManager.Instance;

        [Fact]
        public void LanStatusJudgesTheAdapterAndIdentify()
        {
            NetworkConfiguration adapter = new NetworkConfiguration();
            // The test host must have a non-loopback adapter for this to pass.
            Assert.True(adapter.Retrieve());
            // The flag is cleared first so the check below can show that reading CurrentLanStatus
            // sets it again when a global IPv6 address exists.
            _mgr.ObtainedDhcpV6Address = false;

            Assert.Equal(LanStatus.NoFault, LanStatusManager.CurrentLanStatus);
            if (adapter.Ipv6GlobalAddress.Length > 0)
            {
                // The first global IPv6 address seen becomes the remembered one.
                Assert.True(_mgr.ObtainedDhcpV6Address);
                Assert.Equal(LanStatus.NoFault, LanStatusManager.CurrentLanStatus);
            }

            LanStatusManager.BroadcastStartIdentify();
            Assert.Equal(LanStatus.Identify, LanStatusManager.CurrentLanStatus);
            LanStatusManager.BroadcastStopIdentify();
            Assert.Equal(LanStatus.NoFault, LanStatusManager.CurrentLanStatus);
        }

        [Fact]
        public void CallbacksFollowAddressAndIdentifyChangesUntilRemoved()
        {
            int calls = 0;
            LanStatusDetect callback = () => calls++;
            LanStatusManager.AddLanStatusNotifications(callback);
            try
            {
                // As IPAdressWatcher's native callback does.
                LanStatusManager.FireLANAddressChangeDetectEvent();
                // calls is checked straight away, so the address-change notification is expected
                // to run callbacks before it returns; the identify broadcast below is awaited
                // instead.
                Assert.True(calls > 0);

                int callsBeforeIdentify = calls;
                LanStatusManager.BroadcastStartIdentify();
                Assert.True(TestSupport.WaitUntil(() => calls > callsBeforeIdentify));
            }
            finally
            {
                LanStatusManager.BroadcastStopIdentify();
                LanStatusManager.RemoveLanStatusNotifications(callback);
            }

            int callsBefore = calls;
            LanStatusManager.FireLANAddressChangeDetectEvent();
            // Once the callback is removed, a further address change must leave the count
            // unchanged.
            Assert.Equal(callsBefore, calls);
        }

        [Fact]
        public void SubscribingAgainAfterTheLastRemovalNotifiesOnce()
        {
            // Every callback of the process is taken off for the test, and put back after it.
            Delegate current = (Delegate)typeof(LanStatusManager)
                .GetField("s_lanStatusDetect", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Reads the private field s_lanStatusDetect by reflection to get every current
            // subscriber, so all of them can be removed and restored later; a null field gives an
            // empty array.
            LanStatusDetect[] others = current == null ? new LanStatusDetect[0] : current.GetInvocationList().Cast<LanStatusDetect>().ToArray();
            bool suppressIdentify = LanStatusManager.SuppressIdentifyCallback;
            int calls = 0;
            // Interlocked is used because the identify broadcast may run callbacks on another
            // thread.
            LanStatusDetect callback = () => Interlocked.Increment(ref calls);
            foreach (LanStatusDetect other in others)
            {
                LanStatusManager.RemoveLanStatusNotifications(other);
            }
            // Identify callbacks are enabled for the test, and the earlier setting is restored in
            // finally.
            LanStatusManager.SuppressIdentifyCallback = false;
            try
            {
                LanStatusManager.AddLanStatusNotifications(callback);
                LanStatusManager.RemoveLanStatusNotifications(callback);
                // After this add, remove, add sequence, the callback must be called exactly once
                // per broadcast.
                LanStatusManager.AddLanStatusNotifications(callback);

                LanStatusManager.BroadcastStartIdentify();
                Assert.True(TestSupport.WaitUntil(() => calls > 0));
                // The sleep gives any duplicate call time to arrive before the count is checked to
                // be exactly 1.
                Thread.Sleep(300);
                Assert.Equal(1, calls);
            }
            finally
            {
                LanStatusManager.BroadcastStopIdentify();
                LanStatusManager.RemoveLanStatusNotifications(callback);
                foreach (LanStatusDetect other in others)
                {
                    LanStatusManager.AddLanStatusNotifications(other);
                }
                LanStatusManager.SuppressIdentifyCallback = suppressIdentify;
            }
        }

        [Fact]
        public void LanResetStartNotifiesCallbacksAndDataListeners()
        {
            int calls = 0;
            ConcurrentQueue<LxiDataId> seen = new ConcurrentQueue<LxiDataId>();
            LanStatusDetect callback = () => calls++;
            EventHandler<DataChangedEventArgs> handler = (sender, e) => seen.Enqueue(e.DataId);
            LanStatusManager.AddLanStatusNotifications(callback);
            _mgr.DataChanged += handler;
            try
            {
                // Setting the flag is expected both to fire the status callbacks and to raise
                // DataChanged with LciInProgress.
                LanStatusManager.LanResetInProgress = true;
                Assert.True(LanStatusManager.LanResetInProgress);
                Assert.True(TestSupport.WaitUntil(() => calls > 0 && seen.Contains(LxiDataId.LciInProgress)));
            }
            finally
            {
                LanStatusManager.LanResetInProgress = false;
                _mgr.DataChanged -= handler;
                LanStatusManager.RemoveLanStatusNotifications(callback);
            }
        }

        [Fact]
        public void PalVersionCheckRejectsMissingOrOlderDll()
        {
            // This relies on PalIO.dll in the test folder having file version 1.3: 1.3 passes, 1.4
            // is newer and throws, and a missing file throws too.
            PalUtilities.VerifyPalVersion("PalIO.dll", 1, 3);
            Assert.Throws<Win32Exception>(() => PalUtilities.VerifyPalVersion("PalIO.dll", 1, 4));
            Assert.Throws<Win32Exception>(() => PalUtilities.VerifyPalVersion("Missing.dll", 1, 0));
        }

        [Fact]
        public void DhcpTimerHoldsOffForTheInterval()
        {
            LanStatusManager.DhcpAddressTimer.Stop();
            // With the timer stopped, 120 counts as elapsed; just after Start it has not.
            Assert.True(LanStatusManager.DhcpAddressTimer.IsDhcpTimeOk(120));
            LanStatusManager.DhcpAddressTimer.Start();
            Assert.False(LanStatusManager.DhcpAddressTimer.IsDhcpTimeOk(120));
            // The timer is stopped again so that this static timer does not stay running into
            // other tests.
            LanStatusManager.DhcpAddressTimer.Stop();
        }
    }
}
