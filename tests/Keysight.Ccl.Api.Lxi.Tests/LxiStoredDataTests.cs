using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Keysight.Ccl.Api.Lxi.Tests
{
    [Collection(InstrumentProcess.Name)]
    public class LxiStoredDataTests
    {
        /// <summary>
        /// A clean machine: no LxiData.xml, and nothing loaded yet in this process.
        /// </summary>
        private static void StartOnCleanMachine()
        {
            File.Delete(TestSupport.StoredDataFile);
            ForgetLoadedData();
        }

        /// <summary>
        /// A new process: the file stays, nothing of it is loaded yet.
        /// </summary>
        private static void ForgetLoadedData()
        {
            foreach (string field in new[] { "retrieved", "xdoc" })
            {
                typeof(LxiStoredData).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
        }

        /// <summary>
        /// Runs a store access on a thread of its own, which ends and so leaves nothing held.
        /// </summary>
        private static bool EndsInTime(Action access)
        {
            Thread thread = new Thread(() => Record.Exception(access)) { IsBackground = true };
            thread.Start();
            return thread.Join(2000);
        }

        [Fact]
        public void FirstUseWritesDefaultFileAndKeepsSetValues()
        {
            // A reload as the first use makes the default file too.
            StartOnCleanMachine();
            LxiStoredData.Refresh();
            Assert.True(File.Exists(TestSupport.StoredDataFile));

            StartOnCleanMachine();
            Assert.Equal(5025, LxiStoredData.ScpiSocketPort);
            Assert.True(File.Exists(TestSupport.StoredDataFile));

            LxiStoredData.Extension = "stored-extension";
            LxiStoredData.Refresh();
            Assert.Equal("stored-extension", LxiStoredData.Extension);
            Assert.Contains("stored-extension", File.ReadAllText(TestSupport.StoredDataFile));
        }

        [Fact]
        public void ListUpdateAsFirstUseLoadsTheStore()
        {
            StartOnCleanMachine();

            Assert.True(LxiStoredData.UpdateIviSoftwareModuleDescriptions(new Collection<IviSoftwareModuleDescription>
            {
                new IviSoftwareModuleDescription("FirstModule")
            }));
            // Reading the list as the first use loads the store too.
            ForgetLoadedData();
            Assert.Equal("FirstModule", LxiStoredData.IviSoftwareModuleDescriptions.Single().Name);
        }

        [Fact]
        public void FailedFileAccessReleasesTheStoreLock()
        {
            LxiStoredData.Refresh();
            // A folder in the file's place refuses both the save and the load.
            File.Delete(TestSupport.StoredDataFile);
            Directory.CreateDirectory(TestSupport.StoredDataFile);
            try
            {
                Assert.Throws<UnauthorizedAccessException>(() => LxiStoredData.Commit());
                Assert.True(EndsInTime(LxiStoredData.Refresh));
                Assert.Throws<UnauthorizedAccessException>(() => LxiStoredData.Refresh());
                Assert.True(EndsInTime(LxiStoredData.Refresh));
            }
            finally
            {
                Directory.Delete(TestSupport.StoredDataFile);
                LxiStoredData.Commit();
            }
        }
    }
}
