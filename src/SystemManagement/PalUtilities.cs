using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Keysight.Ccl.Api.SystemManagement
{
    /// <summary>
    /// Checks the platform abstraction layer (PAL) DLLs that the library depends on.
    /// </summary>
    internal static class PalUtilities
    {
        private const int ErrorFileNotFound = 2;
        private const int ErrorOldWinVersion = 1150;

        /// <summary>
        /// Throws Win32Exception when the DLL is missing from the application's folder or its
        /// file version is older than major.minor.
        /// </summary>
        internal static void VerifyPalVersion(string dllName, int major, int minor)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dllName);
            if (!File.Exists(path))
            {
                throw new Win32Exception(ErrorFileNotFound, dllName + " was not found in " + AppDomain.CurrentDomain.BaseDirectory);
            }

            FileVersionInfo version = FileVersionInfo.GetVersionInfo(path);
            if (version.FileMajorPart < major || (version.FileMajorPart == major && version.FileMinorPart < minor))
            {
                throw new Win32Exception(ErrorOldWinVersion,
                    string.Format("{0} is version {1}, {2}.{3} or later is required", dllName, version.FileVersion, major, minor));
            }
        }
    }
}
