/*
 * Declares the web pages' entry point: it creates each page's data object and applies page
 * changes, as the example does with CreateLanConfigPageData followed by UpdateLanConfiguration.
 */
namespace Keysight.Ccl.Api.Lxi
{
    /// <summary>
    /// Data and operations of the instrument's LXI web pages.
    /// </summary>
    public interface IWebSiteData
    {
        string IdentificationAsXml { get; }

        string IdentificationSchema { get; }

        void UpdateIsFrontPanelIndicatorEnabled(bool newValue);

        IHomePageData CreateHomePageData();

        ILanConfigPageData CreateLanConfigPageData();

        IPasswordData CreatePasswordData();

        void UpdateLanConfiguration(ILanConfigPageData lanConfig);

        void FactoryDefaultsReset();

        void LanReset();
    }
}
