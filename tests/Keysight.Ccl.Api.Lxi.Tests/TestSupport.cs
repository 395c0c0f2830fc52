using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Keysight.Ccl.Api.Lxi.Tests
{
    /// <summary>
    /// The library keeps process-wide singletons, so every test class runs in one collection on
    /// one process set up as on an instrument: the schema installed and the web pages up (which
    /// starts the LAN status notifications).
    /// </summary>
    [CollectionDefinition(Name)]
    public class InstrumentProcess : ICollectionFixture<InstrumentProcess>
    {
        internal const string Name = "Instrument process";

        public InstrumentProcess()
        {
            TestSupport.WriteInstallLocation();
            Assert.NotNull(WebSiteData.Instance);
        }
    }

    /// <summary>
    /// Waits for the library's background work (events dispatched on the thread pool, mDNS timers).
    /// </summary>
    internal static class TestSupport
    {
        internal const MdnsServiceTypes InstrumentServices =
            MdnsServiceTypes.Http | MdnsServiceTypes.Lxi | MdnsServiceTypes.ScpiRaw | MdnsServiceTypes.Vxi11 | MdnsServiceTypes.HISlip;

        internal const string LxiServerKey = @"SOFTWARE\Wow6432Node\Keysight\CCL\Lxi Server";

        internal static bool WaitUntil(Func<bool> condition, int timeoutMilliseconds = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMilliseconds)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// Writes the schema install location as the installer does: the folder the build copied
        /// Schemas/ into.
        /// </summary>
        internal static void WriteInstallLocation()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LxiServerKey))
            {
                key.SetValue("InstallLocation", AppDomain.CurrentDomain.BaseDirectory);
            }
        }

        internal static string StoredDataFile
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Keysight", "Application Services", "LxiData.xml");
            }
        }
    }
}
