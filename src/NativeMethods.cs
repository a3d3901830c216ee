using System;
using System.Runtime.InteropServices;

namespace SoltaDor
{
    /// <summary>
    /// P/Invoke declarations used by ManifestHelper (kernel32's resource functions) and Utils
    /// (user32's SendMessage).
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Called by EnumResourceNames for each resource name of the requested type; returning
        /// true continues the enumeration.
        /// </summary>
        internal delegate bool EnumResNamesProc(IntPtr hModule, int lpszType, int lpszName, IntPtr lParam);

        /// <summary>
        /// Called by EnumResourceLanguages for each language of the requested resource; returning
        /// true continues the enumeration.
        /// </summary>
        internal delegate bool EnumResLangProc(IntPtr hModule, IntPtr lpType, IntPtr lpName, ushort wLanguage, IntPtr lParam);

        [DllImport("user32.dll")]
        internal static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        internal static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

        [DllImport("kernel32.dll")]
        internal static extern bool EnumResourceNames(IntPtr hModule, int lpszType, EnumResNamesProc lpEnumFunc, IntPtr lParam);

        [DllImport("kernel32.dll")]
        internal static extern bool EnumResourceLanguages(IntPtr hModule, IntPtr lpType, IntPtr lpName, EnumResLangProc lpEnumFunc, IntPtr lParam);

        [DllImport("kernel32.dll")]
        internal static extern IntPtr FindResource(IntPtr hModule, int lpName, int lpType);

        [DllImport("kernel32.dll")]
        internal static extern uint SizeofResource(IntPtr hModule, IntPtr hResInfo);

        [DllImport("kernel32.dll")]
        internal static extern IntPtr LoadResource(IntPtr hModule, IntPtr hResInfo);

        [DllImport("kernel32.dll")]
        internal static extern IntPtr LockResource(IntPtr hResData);

        [DllImport("kernel32.dll")]
        internal static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        internal static extern IntPtr BeginUpdateResource(string pFileName, bool bDeleteExistingResources);

        [DllImport("kernel32.dll")]
        internal static extern bool UpdateResource(IntPtr hUpdate, IntPtr lpType, IntPtr lpName, ushort wLanguage, IntPtr lpData, uint cbData);

        [DllImport("kernel32.dll")]
        internal static extern bool EndUpdateResource(IntPtr hUpdate, bool fDiscard);
    }
}
