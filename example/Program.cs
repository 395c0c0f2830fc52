// Plays, in one process, the instrument's callers of the library: the firmware, the mDNS service
// and the LXI web pages. One process plays them all because the native module's stand-in
// serves only the process that loads it.
using System;
using System.Threading;
using Keysight.Ccl.Api.Lxi;
using Microsoft.Win32;

namespace Keysight.Ccl.LxiMdnsService
{
    internal static class Program
    {
        private static LxiDataServerOperation Report(string operation)
        {
            return () => { Console.WriteLine("Firmware: {0} requested", operation); return 0; };
        }

        private static void Main(string[] args)
        {
            // 1. As the installer: where the schemas are.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Wow6432Node\Keysight\CCL\Lxi Server"))
            {
                key.SetValue("InstallLocation", AppDomain.CurrentDomain.BaseDirectory);
            }

            // 2. As the firmware: the LXI server and the instrument's services.
            LxiDataManager data = LxiDataManager.Instance;
            data.LciReset = Report("LAN reset (LCI)");
            data.FactoryDefaultsReset = Report("factory defaults reset");
            data.LanConfigurationUpdate = Report("LAN configuration update");
            data.SetAsLxiServer();
            MdnsMediator.Instance.RegisterLxiServicesAsync(MdnsServiceTypes.Http | MdnsServiceTypes.Lxi
                | MdnsServiceTypes.ScpiRaw | MdnsServiceTypes.Vxi11 | MdnsServiceTypes.HISlip);

            // 3. As the mDNS service.
            MdnsMediatorServerSide mdns = MdnsMediatorServerSide.Instance;

            // 4. As the web pages.
            IWebSiteData site = WebSiteData.Instance;
            Console.WriteLine(site.IdentificationAsXml);
            IHomePageData home = site.CreateHomePageData();
            Console.WriteLine("HiSLIP:         {0}", home.HislipConnectString);
            Console.WriteLine("Socket:         {0}", home.SocketConnectString);
            Console.WriteLine("mDNS host name: {0}", home.MdnsHostName);
            Console.WriteLine("MAC address:    {0}", home.MacAddress);
            Console.WriteLine("LAN status:     {0}", LanStatusManager.CurrentLanStatus);
            if (args.Length >= 2)
            {
                ILanConfigPageData lanConfig = site.CreateLanConfigPageData();
                lanConfig.HostName = args[0];
                lanConfig.Description = args[1];
                site.UpdateLanConfiguration(lanConfig);
                SpinWait.SpinUntil(() => data.HostNameMdnsResolved == args[0], 2000);
                Console.WriteLine("mDNS host name: {0}", site.CreateHomePageData().MdnsHostName);
            }
            site.LanReset();

            // 5. Shut down.
            mdns.Dispose();
            data.ClearAsLxiServer();
        }
    }
}
