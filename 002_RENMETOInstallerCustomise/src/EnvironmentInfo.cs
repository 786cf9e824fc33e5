/*
 * Works out which processor width and which Windows release the installer is running on.
 * GetOSPlatform looks only at whether the operating system is 64-bit. GetOSVersion first splits on
 * the platform family reported by Environment.OSVersion. For the Windows 9x family it uses the
 * minor version and the service-pack letters. For the NT family it reads two registry keys, one
 * telling server from workstation and one giving the product name, and then maps the major and
 * minor version numbers to an enum member.
 */
using System;
using System.Management;
using Microsoft.Win32;

namespace RENMETO.Installer.Customise
{
    public enum WindowsVersion
    {
        Windows,
        Win32s,
        Windows95,
        Windows95osr2,
        Windows98,
        Windows98se,
        WindowsMillennium,
        WindowsNT351,
        WindowsNT40,
        WindowsNT40Server,
        Windows2000,
        WindowsXP,
        WindowsXPx64,
        WindowsHomeServer,
        WindowsServer2003,
        WindowsServer2003r2,
        WindowsVista,
        WindowsServer2008,
        WindowsServer2008r2,
        Windows7,
        WindowsServer2012,
        Windows8
    }

    /// <summary>
    /// GetOSPlatform in this file returns only X86 or X64, never Unknown.
    /// </summary>
    public enum Platform
    {
        X86 = 0,
        X64 = 1,
        Unknown = 2
    }
    /// <summary>
    /// The platform and the Windows version of this system.
    /// </summary>
    public static class KcOSInfoHelper
    {
        public static Platform GetOSPlatform()
        {
            // Reports the width of the operating system, not of the process, so a 32-bit process
            // on 64-bit Windows still gets X64.
            return Environment.Is64BitOperatingSystem ? Platform.X64 : Platform.X86;
        }

        /// <summary>
        /// From Environment.OSVersion, with the edition that Windows records in the registry
        /// (ProductOptions' ProductType for server or workstation, the ProductName for R2 and Home
        /// Server). A system that the enum does not list is Windows.
        /// </summary>
        public static WindowsVersion GetOSVersion()
        {
            OperatingSystem os = Environment.OSVersion;
            Version v = os.Version;

            if (os.Platform == PlatformID.Win32S)
                return WindowsVersion.Win32s;

            if (os.Platform == PlatformID.Win32Windows)
            {
                // The CSD letters B and C mark 95 OSR2, A marks 98 Second Edition.
                if (v.Minor == 0)
                    return (os.ServicePack.Contains("B") || os.ServicePack.Contains("C")) ? WindowsVersion.Windows95osr2 : WindowsVersion.Windows95;
                if (v.Minor == 10)
                    return os.ServicePack.Contains("A") ? WindowsVersion.Windows98se : WindowsVersion.Windows98;
                if (v.Minor == 90)
                    return WindowsVersion.WindowsMillennium;
                return WindowsVersion.Windows;
            }

            if (os.Platform != PlatformID.Win32NT)
                return WindowsVersion.Windows;

            // Both edition hints start as workstation and an empty name, so a missing registry key
            // only means the plain release for that version number is chosen.
            bool server = false;
            string productName = "";
            using (RegistryKey options = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ProductOptions"))
            {
                if (options != null)
                    server = !"WinNT".Equals(options.GetValue("ProductType", "WinNT").ToString(), StringComparison.OrdinalIgnoreCase);
            }
            using (RegistryKey current = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                if (current != null)
                    productName = current.GetValue("ProductName", "").ToString();
            }
            bool r2 = productName.Contains("R2");

            // Folds the version into one number, Major times 100 plus Minor: 6.1 gives 601, 5.2
            // gives 502, and 3.51 gives 3*100+51 = 351.
            switch (v.Major * 100 + v.Minor)
            {
                case 351:
                    return WindowsVersion.WindowsNT351;
                case 400:
                    return server ? WindowsVersion.WindowsNT40Server : WindowsVersion.WindowsNT40;
                case 500:
                    return WindowsVersion.Windows2000;
                case 501:
                    return WindowsVersion.WindowsXP;
                case 502:
                    // A 5.2 system that is not a server is taken to be XP x64. Home Server is
                    // checked before R2, so a product name holding both gives WindowsHomeServer.
                    if (!server)
                        return WindowsVersion.WindowsXPx64;
                    if (productName.Contains("Home Server"))
                        return WindowsVersion.WindowsHomeServer;
                    return r2 ? WindowsVersion.WindowsServer2003r2 : WindowsVersion.WindowsServer2003;
                case 600:
                    return server ? WindowsVersion.WindowsServer2008 : WindowsVersion.WindowsVista;
                case 601:
                    return server ? WindowsVersion.WindowsServer2008r2 : WindowsVersion.Windows7;
                case 602:
                    return server ? WindowsVersion.WindowsServer2012 : WindowsVersion.Windows8;
                default:
                    return WindowsVersion.Windows;
            }
        }
    }
}
