using System.IO;
using System.Reflection;
using Xunit;

namespace Keysight.Ccl.Api.Lxi.Tests
{
    [Collection(InstrumentProcess.Name)]
    public class LxiStoredDataTests
    {
        [Fact]
        public void FirstUseWritesDefaultFileAndKeepsSetValues()
        {
            // A clean machine: no LxiData.xml and nothing loaded yet.
            File.Delete(TestSupport.StoredDataFile);
            typeof(LxiStoredData).GetField("retrieved", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);

            Assert.Equal(5025, LxiStoredData.ScpiSocketPort);
            Assert.True(File.Exists(TestSupport.StoredDataFile));

            LxiStoredData.Extension = "stored-extension";
            LxiStoredData.Refresh();
            Assert.Equal("stored-extension", LxiStoredData.Extension);
            Assert.Contains("stored-extension", File.ReadAllText(TestSupport.StoredDataFile));
        }
    }
}
