using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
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
            foreach (string field in new[] { "retrieved", "xdoc" })
            {
                typeof(LxiStoredData).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
        }

        [Fact]
        public void FirstUseWritesDefaultFileAndKeepsSetValues()
        {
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
            LxiStoredData.Refresh();
            Assert.Equal("FirstModule", LxiStoredData.IviSoftwareModuleDescriptions.Single().Name);
        }
    }
}
