/*
 * Declares the virtual-directory, authentication and application-pool operations that an IIS
 * manager offers, together with the IIS version it was made for. IISV6Manager implements them
 * through the metabase, and IISV8Manager inherits them; sites and virtual directories are passed
 * as path strings.
 */
using System;

namespace RENMETO.Installer.Customise.IIS.Interface
{
    public interface IIISManager
    {

        //--------------------------------------------------------------------
        // SITE'S VIRTUAL DIRECTORY RELATED FUNCTIONS
        //--------------------------------------------------------------------
        void EnableVirtualDirectoryWrite(string site, string vdirName, string path);
        void ChangeVirtualDirecotryAppName(string site, string vdirName);
        void AddVirtualDirectory(string site, string vdir, string path, string app);
        void RemoveVirtualDirectory(string site, string vdir, string app);
        void RemoveApplication(string site, string app);
        bool IsVirtualDirectoryExist(string site, string vdir);
        void EnableVirtualDirectoryWindowsAuthentication(string site, string vdir);
        void Enable32BitAppOnWin64(string appPoolName);
        void EnableVirtualDirectoryAnonymousAuthentication(string site, string vdir);

        IISVersion Version { get; }
    }
}
