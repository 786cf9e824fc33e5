using System;
using Microsoft.Win32;

namespace RENMETO.Installer.Customise.IIS
{
    /// <summary>
    /// Reads from the registry which IIS components Windows has installed.
    /// </summary>
    public static class IISComponentQuery
    {
        internal const string inetStpKey = @"SOFTWARE\Microsoft\InetStp";
        private const string componentsKey = inetStpKey + @"\Components";
        private const string wcfSetupKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.0\Setup\Windows Communication Foundation";

        public static bool IsIISInstalled()
        {
            return GetLocalMachineValue(inetStpKey, "MajorVersion") > 0;
        }

        public static bool IsWebDAVInstalled()
        {
            return GetLocalMachineValue(componentsKey, "WebDAV") == 1;
        }

        public static bool IsWindowsAuthenticationInstalled()
        {
            return GetLocalMachineValue(componentsKey, "WindowsAuthentication") == 1;
        }

        /// <summary>
        /// The IIS 6 metabase compatibility component.
        /// </summary>
        public static bool IsIIS6CompatibilityInstalled()
        {
            return GetLocalMachineValue(componentsKey, "Metabase") == 1;
        }

        /// <summary>
        /// WCF HTTP activation.
        /// </summary>
        public static bool IsWCFInstalled()
        {
            return GetLocalMachineValue(wcfSetupKey, "HTTPActivation") == 1;
        }

        /// <summary>
        /// The number under HKLM\keyPath, 0 when the key or the value is missing.
        /// </summary>
        internal static int GetLocalMachineValue(string keyPath, string valueName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                return key == null ? 0 : Convert.ToInt32(key.GetValue(valueName, 0));
            }
        }
    }
}
