using System.Management;
using Microsoft.Win32;

namespace RENMETO.Installer.Customise
{
    /// <summary>
    /// The order of the members sets their implicit values, so adding a member before others
    /// renumbers them.
    /// </summary>
    public enum WindowsVersion
    {
        Windows,
        Windows32s,
        Windows95,
        Windows95OSR2,
        Windows98,
        Windows98SE,
        WindowsMillennium,
        WindowsNT351,
        WindowsNT40,
        WindowsNT40Server,
        Windows2000,
        WindowsXP,
        WindowsXPProfessionalx64,
        WindowsHomeServer,
        WindowsServer2003,
        WindowsServer2003R2,
        WindowsVista,
        WindowsServer2008,
        WindowsServer2008R2,
        Windows7,
        WindowsServer2012,
        Windows8
    }

    /// <summary>
    /// Unknown is 2, after the two known platforms.
    /// </summary>
    public enum Platform
    {
        X86 = 0,
        X64 = 1,
        Unknown = 2
    }
}
