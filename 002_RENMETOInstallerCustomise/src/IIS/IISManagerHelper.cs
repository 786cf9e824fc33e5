using RENMETO.Installer.Customise.IIS.Interface;

namespace RENMETO.Installer.Customise.IIS
{
    /// <summary>
    /// The installed IIS version, the manager for it, and the first site's root folder.
    /// </summary>
    public static class IISManagerHelper
    {
        /// <summary>
        /// From MajorVersion and MinorVersion under SOFTWARE\Microsoft\InetStp; Unknown when they
        /// are absent.
        /// </summary>
        public static IISVersion Version
        {
            get
            {
                int minor = IISComponentQuery.GetLocalMachineValue(IISComponentQuery.inetStpKey, "MinorVersion");
                switch (IISComponentQuery.GetLocalMachineValue(IISComponentQuery.inetStpKey, "MajorVersion"))
                {
                    case 5:
                        return IISVersion.V5;
                    case 6:
                        return IISVersion.V6;
                    case 7:
                        return IISVersion.V7;
                    case 8:
                        return minor >= 5 ? IISVersion.V8_5 : IISVersion.V8;
                    case 10:
                        return IISVersion.V10;
                    default:
                        return IISVersion.Unknown;
                }
            }
        }

        /// <summary>
        /// An IISV6Manager up to IIS 6, an IISV8Manager from IIS 7 on.
        /// </summary>
        public static IIISManager CreateManager()
        {
            IISVersion version = Version;
            if (version <= IISVersion.V6)
            {
                return new IISV6Manager(version);
            }
            return new IISV8Manager(version);
        }

        /// <summary>
        /// The physical path of the first site's root (metabase W3SVC/1/Root, property Path), ""
        /// when it can't be read.
        /// </summary>
        public static string RootPath
        {
            get
            {
                return new IISV6Manager(Version).GetProperty("W3SVC/1/Root", "Path");
            }
        }
    }
}
