using System;
using System.Globalization;

namespace Keysight.Ccl.Api.Lxi
{
    /// <summary>
    /// Values the LXI web pages and mDNS need that are derived from the data manager.
    /// </summary>
    internal static class LxiRequiredSupport
    {
        /// <summary>
        /// Version of the web page data, from WebpageCclVersionNumber (5.0 gives 5.0).
        /// </summary>
        internal static Version WebPageDataCdfVersion
        {
            get
            {
                return new Version(LxiDataManager.Instance.WebpageCclVersionNumber.ToString("0.0##", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Manufacturer description of the identification XML: manufacturer, model and
        /// instrument type, joined as in the default mDNS service name.
        /// </summary>
        internal static string DefaultDescription()
        {
            LxiDataManager mgr = LxiDataManager.Instance;
            return string.Format("{0} {1} {2}", mgr.Manufacturer, mgr.ModelName, mgr.InstrumentType);
        }
    }
}
