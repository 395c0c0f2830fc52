using System.Threading;

namespace Keysight.Ccl.Api.Portability
{
    /// <summary>
    /// Creates the named mutexes that serialize access to data shared between processes.
    /// </summary>
    internal static class CclMutex
    {
        public static Mutex Create(bool initiallyOwned, string name)
        {
            return new Mutex(initiallyOwned, name);
        }

        public static Mutex Create(bool initiallyOwned, string name, out bool createdNew)
        {
            return new Mutex(initiallyOwned, name, out createdNew);
        }
    }
}
