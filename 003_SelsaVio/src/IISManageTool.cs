/*
 * Installs and removes a set of ASP.NET applications as virtual directories under one IIS site,
 * and prepares IIS, ASP.NET, WCF, WebDAV, folder rights and a local service account for them. Each
 * public Install method resolves the site from a server comment, picks an app pool and app name
 * with defaults, optionally runs SetupIIS, and then calls InstallASPNETVDir. For upload, download
 * and remote batch folders, InstallASPNETVDir goes on to EnableWebDAV. The fields site and
 * appPoolName are shared state: each public method writes them first and the private helpers read
 * them, so those helpers only work after such an assignment. Install methods catch every
 * exception, log it and return false; Uninstall methods log and return nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RENMETO.Installer.Customise.IIS.Interface;
using RENMETO.Installer.Customise;
using RENMETO.Installer.Customise.InstallHelper;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml;
using IIS = RENMETO.Installer.Customise.IIS;

namespace SelsaVio
{
    /// <summary>
    /// One instance holds one generated service-account password, so DeleteUser only passes the
    /// password that this same instance's SetupIIS used.
    /// </summary>
    public class IISManageTool
    {
        /// <summary>
        /// Read only by the two RequireSSL methods; the Install and Uninstall methods use the site
        /// field resolved from a server comment instead.
        /// </summary>
        private string websiteName = "Default Web Site";
        /// <summary>
        /// Created once per instance; version-specific branches cast it to IISV6Manager or
        /// IISV8Manager according to IISManagerHelper.Version.
        /// </summary>
        private readonly IIISManager manager = IIS.IISManagerHelper.CreateManager();
        /// <summary>
        /// Read once at construction and used only in SetupIIS to decide whether 32-bit
        /// applications must be enabled on the app pool.
        /// </summary>
        private readonly Platform platform = KcOSInfoHelper.GetOSPlatform();

        private readonly string userName = "KCPNEServiceUser";
        /// <summary>
        /// Membership.GeneratePassword(24, 4) yields 24 characters with at least 4 non-alphanumeric
        /// ones, made anew for every instance of this class.
        /// </summary>
        private readonly string password = System.Web.Security.Membership.GeneratePassword(24, 4);
        /// <summary>
        /// Empty until a public Install or Uninstall method sets it from ServerComment2Site; every
        /// private helper passes it to the manager.
        /// </summary>
        private string site;
        /// <summary>
        /// Set beside site, falling back to "DefaultAppPool" when the caller passes null or an
        /// empty string.
        /// </summary>
        private string appPoolName;

        /// <summary>
        /// These names serve both as virtual directory names and as folder names under
        /// IISManagerHelper.RootPath, whatever app name the caller passes.
        /// </summary>
        private readonly string uploadApp = "NESUploads";
        private readonly string downloadApp = "NESDownloads";

        private readonly string remoteBatchApp = "NESRemoteBatch";
        /// <summary>
        /// Unlike the other application folders, the remote batch folder sits at a fixed path
        /// outside RootPath.
        /// </summary>
        private readonly string remoteBatchDir = @"c:\NESRemoteBatch";

        /// <summary>
        /// Created and given rights by InstallLicenseService, and deleted with its contents by
        /// UninstallLicenseService.
        /// </summary>
        private readonly string tmpFolder = @"c:\temp\uploads";

        /// <summary>
        /// Gives the IIS worker process account rights on the ASP.NET 2.0 "Temporary ASP.NET Files"
        /// folder, where compiled pages are written.
        /// </summary>
        void GrantTempAspDirAccess()
        {
            ServiceInstallHelper.ModifyFolderPermission(Path.Combine(ServiceInstallHelper.GetASPNET20Path(), "Temporary ASP.NET Files"), ServiceInstallHelper.GetWPUser(), false);
        }
        /// <summary>
        /// Gives the service account FullControl on %SystemRoot%\Temp; with SystemRoot set to
        /// C:\Windows the path is C:\Windows\Temp. SetupIIS calls it only after CreateNewUser,
        /// because the account must exist before rights can be given to its name.
        /// </summary>
        void GrantWindowsTempDirAccess()
        {
            ServiceInstallHelper.ModifyFolderPermissionEx(Path.Combine(Environment.ExpandEnvironmentVariables("%SystemRoot%"), "Temp"), userName, false, FileSystemRights.FullControl);
        }

        /// <summary>
        /// Global preparation shared by all applications, run in a fixed order: 32-bit mode,
        /// ASP.NET registration, rights for the system account, WCF, version-specific WebDAV, then
        /// the service account. It reads appPoolName and site, so a public method must set them
        /// before calling it.
        /// </summary>
        private void SetupIIS()
        {
            if (platform == Platform.X64)
            {
                //2011-02-24: must set this before register asp.net - yes, it impacts when 32 bit
                manager.Enable32BitAppOnWin64(appPoolName);
            }
            // A null argument registers ASP.NET for IIS as a whole; InstallASPNETVDir later passes
            // one application's path instead.
            ServiceInstallHelper.InstallAspNetIntoIIS(null);

            // S-1-5-18 is the well-known SID of LocalSystem; translating it gives the account name
            // in the system's own language, such as "NT AUTHORITY\SYSTEM" on English Windows, so
            // no name is hard-coded.
            SecurityIdentifier securityIdSystem = new SecurityIdentifier("S-1-5-18");
            string accountName = securityIdSystem.Translate(typeof(NTAccount)).ToString();
            // The name is wrapped in quotes because it holds a space, giving for example: -ga "NT
            // AUTHORITY\SYSTEM".
            ServiceInstallHelper.CallAspnetRegiis(" -ga \"" + accountName + "\"");
            GrantTempAspDirAccess();
            ServiceInstallHelper.RegisterWCFIntoIIS();
            // IIS 6 turns on web service extensions by name, while IIS 7, 8 and 8.5 enable WebDAV
            // for the site, and only when the WebDAV module is installed; other versions skip this
            // step.
            if (IIS.IISManagerHelper.Version == IISVersion.V6)
            {
                var im = manager as IIS.IISV6Manager;
                im.EnableWebExtension("WebDAV");
                im.EnableWebExtension("ASP.NET v2.0.50727");
            }
            else if (IIS.IISManagerHelper.Version == IISVersion.V7)
            {
                var im = manager as IIS.IISV8Manager;
                if (im.IsWebDAVInstalled())
                {
                    im.EnableWebDAV(site);
                }
            }
            else if (IIS.IISManagerHelper.Version == IISVersion.V8
                || IIS.IISManagerHelper.Version == IISVersion.V8_5)
            {
                var im = manager as IIS.IISV8Manager;
                if (im.IsWebDAVInstalled())
                {
                    im.EnableWebDAV(site);
                }
            }

            // The service account is created with a fixed name and a password made anew for each
            // install, and added to Administrators. DeleteUser passes the same name.
            ServiceInstallHelper.CreateNewUser(userName, "Velneto Capture Pro Network Edition Service Account", password, new string[] { "Administrators" });

            // Uses the same password as CreateNewUser, so it has to run after the account exists
            // and in the same instance.
            ServiceInstallHelper.CreateUserProfile(userName, password);
            GrantWindowsTempDirAccess();
        }
        /// <summary>
        /// Prepares one virtual directory for WebDAV uploads or downloads. On IIS 7, 8 and 8.5 with
        /// WebDAV installed it calls GainWebDAVAnynomsAccess and adds Windows authentication. On
        /// every version it then makes sure the folder exists, allows writes and gives folder
        /// rights to three accounts.
        /// </summary>
        private void EnableWebDAV(string vDir, string vDirPath)
        {
            if (IIS.IISManagerHelper.Version == IISVersion.V7)
            {
                var im = manager as IIS.IISV8Manager;
                if (im.IsWebDAVInstalled())
                {
                    // Windows authentication is added beside the anonymous authentication that
                    // InstallASPNETVDir has already enabled for this directory.
                    im.GainWebDAVAnynomsAccess(site, vDir);
                    manager.EnableVirtualDirectoryWindowsAuthentication(site, vDir);
                }
            }
            else if (IIS.IISManagerHelper.Version == IISVersion.V8
                || IIS.IISManagerHelper.Version == IISVersion.V8_5)
            {
                var im = manager as IIS.IISV8Manager;
                if (im.IsWebDAVInstalled())
                {
                    im.GainWebDAVAnynomsAccess(site, vDir);
                    manager.EnableVirtualDirectoryWindowsAuthentication(site, vDir);
                }
            }
            //2011-06-22: make sure the root exist
            if (!Directory.Exists(vDirPath))
                Directory.CreateDirectory(vDirPath);

            // Runs for every IIS version, after the folder has been created so that the write
            // setting and the following rights refer to a path that exists.
            manager.EnableVirtualDirectoryWrite(site, vDir, null);
            // Rights are given in turn through the one-argument overload, then to the worker
            // process account, then to the service account named in userName.
            ServiceInstallHelper.ModifyFolderPermission(vDirPath);
            ServiceInstallHelper.ModifyFolderPermission(vDirPath, ServiceInstallHelper.GetWPUser(), false);
            ServiceInstallHelper.ModifyFolderPermission(vDirPath, userName, false);
        }

        /// <summary>
        /// Removes any existing entry before adding the directory again, so a rerun starts from a
        /// fresh virtual directory bound to the current appPoolName. ASP.NET is then registered for
        /// that one application and anonymous authentication is enabled before the optional WebDAV
        /// step.
        /// </summary>
        private void InstallASPNETVDir(string app, string dir, bool bEnableWebDAV)
        {
            manager.RemoveVirtualDirectory(site, app, appPoolName);
            manager.AddVirtualDirectory(site, app, dir, appPoolName);
            // The helper turns site and app into the path form that aspnet_regiis takes, scoping
            // the registration to this application alone.
            ServiceInstallHelper.InstallAspNetIntoIIS(ServiceInstallHelper.GetWebSitePathForAspNet_regiis(site, app));
            manager.EnableVirtualDirectoryAnonymousAuthentication(site, app);
            if (bEnableWebDAV == true)
            {
                EnableWebDAV(app, dir);
            }
        }

        /// <summary>
        /// Passes the fixed account name and this instance's generated password, the same pair that
        /// SetupIIS created the account with.
        /// </summary>
        public void DeleteUser()
        {
            ServiceInstallHelper.DeleteUser(userName, password);
        }

        /// <summary>
        /// Returns the helper's result unchanged.
        /// </summary>
        public bool InstallSSLCertificate(string strCertificatePath)
        {
            if (ServiceInstallHelper.InstallSSLCertificate(strCertificatePath))
                return true;
            return false;
        }

        /// <summary>
        /// Returns the helper's result unchanged.
        /// </summary>
        public bool AddHttpsBinding()
        {
            if (ServiceInstallHelper.AddHttpsbinding())
                return true;

            return false;
        }

        /// <summary>
        /// Adds the .xap MIME type to the site named by the server comment itself, before that
        /// comment is resolved to site. If RootPath were C:\inetpub\wwwroot, a null szappName would
        /// give the folder C:\inetpub\wwwroot\KCSNEDashboard.
        /// </summary>
        public bool InstallDashboard(string szwebsiteServerComment, string szappPoolName, string szappName, bool bInitIISEnv)
        {
            try
            {
                ServiceInstallHelper.IISAddMIME(szwebsiteServerComment, ".xap", "application/x-silverlight-app");

                site = ServiceInstallHelper.ServerComment2Site(szwebsiteServerComment);
                appPoolName = string.IsNullOrEmpty(szappPoolName) ? "DefaultAppPool" : szappPoolName;
                string app = string.IsNullOrEmpty(szappName) ? "KCSNEDashboard" : szappName;

                string strkcsnedashboardVDir = Path.Combine(IIS.IISManagerHelper.RootPath, app);

                // SetupIIS runs only when the caller asks for it, for example for the first
                // application of an install; later calls can skip the global steps.
                if (bInitIISEnv)
                    SetupIIS();
                InstallASPNETVDir(app, strkcsnedashboardVDir, false);

            }
            catch (Exception ex)
            {
                // Every Install method handles failure this way: message to Trace, message and
                // stack trace to the console, and false to the caller. Steps already done before
                // the exception stay in place.
                System.Diagnostics.Trace.WriteLine(ex.Message);
                Console.Out.WriteLine(ex.Message);
                Console.Out.WriteLine(ex.StackTrace);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same sequence as InstallDashboard but without a MIME type, followed by a change of
        /// rights on the application's App_Data folder.
        /// </summary>
        public bool InstallBatchMon(string szwebsiteServerComment, string szappPoolName, string szappName, bool bInitIISEnv)
        {
            try
            {
                site = ServiceInstallHelper.ServerComment2Site(szwebsiteServerComment);
                appPoolName = string.IsNullOrEmpty(szappPoolName) ? "DefaultAppPool" : szappPoolName;
                string app = string.IsNullOrEmpty(szappName) ? "KCSNEBatchMonService" : szappName;

                string strkcsnebatchmonVDir = Path.Combine(IIS.IISManagerHelper.RootPath, app);

                if (bInitIISEnv)
                    SetupIIS();
                InstallASPNETVDir(app, strkcsnebatchmonVDir, false);

                // grant permission to the worker process account on cache folder
                string appDataFolder = Path.Combine(strkcsnebatchmonVDir, "App_Data");
                // GetWPUser gives the localized name of the account the IIS worker processes run
                // as, and the true flag grants it Full Control on App_Data.
                var accountName = ServiceInstallHelper.GetWPUser();
                //2011-09-16: set it to be full control
                ServiceInstallHelper.ModifyFolderPermission(appDataFolder, accountName, true);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                Console.Out.WriteLine(ex.Message);
                Console.Out.WriteLine(ex.StackTrace);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds a catch-all ".*" MIME mapping, installs the service application, and then sets up
        /// two WebDAV directories, uploads and downloads, under RootPath with fixed names.
        /// </summary>
        public bool InstallAdminService(string szwebsiteServerComment, string szappPoolName, string szappName, bool bInitIISEnv)
        {
            try
            {
                //2011-11-24, CR 48741: pickup couldn't submit metadata to master task
                // the root cause is iis can't handle .ioc file correctly
                ServiceInstallHelper.IISAddMIME(szwebsiteServerComment, ".*", "application/octet-stream");

                site = ServiceInstallHelper.ServerComment2Site(szwebsiteServerComment);
                appPoolName = string.IsNullOrEmpty(szappPoolName) ? "DefaultAppPool" : szappPoolName;
                string app = string.IsNullOrEmpty(szappName) ? "KCSNEAdminService" : szappName;

                string strkcsneadminserviceVDir = Path.Combine(IIS.IISManagerHelper.RootPath, app);
                string strkcsneuploadsVDir = Path.Combine(IIS.IISManagerHelper.RootPath, uploadApp);
                string strkcsnedownloadsVDir = Path.Combine(IIS.IISManagerHelper.RootPath, downloadApp);

                if (bInitIISEnv)
                    SetupIIS();
                InstallASPNETVDir(app, strkcsneadminserviceVDir, false);

                // Both the manager's version and the helper's version must be 8 or 8.5 before the
                // cast. The anonymous WebDAV access on uploads and downloads is removed here so
                // that EnableWebDAV can grant it again on a clean entry.
                if (manager.Version == IISVersion.V8
                    || manager.Version == IISVersion.V8_5)
                {
                    if (IIS.IISManagerHelper.Version == IISVersion.V8
                        || IIS.IISManagerHelper.Version == IISVersion.V8_5)
                    {
                        var im = manager as IIS.IISV8Manager;
                        if (im.IsWebDAVInstalled())
                        {
                            im.RemoveWebDAVAnynomsAccess(site, uploadApp);
                            im.RemoveWebDAVAnynomsAccess(site, downloadApp);
                        }
                    }

                }

                // Uploads come before downloads, and each one runs the full remove, add, register
                // and WebDAV sequence.
                InstallASPNETVDir(uploadApp, strkcsneuploadsVDir, true);
                InstallASPNETVDir(downloadApp, strkcsnedownloadsVDir, true);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                Console.Out.WriteLine(ex.Message);
                Console.Out.WriteLine(ex.StackTrace);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same sequence as InstallBatchMon, and it also creates the shared temporary folder that
        /// UninstallLicenseService deletes.
        /// </summary>
        public bool InstallLicenseService(string szwebsiteServerComment, string szappPoolName, string szappName, bool bInitIISEnv)
        {
            try
            {
                site = ServiceInstallHelper.ServerComment2Site(szwebsiteServerComment);
                appPoolName = string.IsNullOrEmpty(szappPoolName) ? "DefaultAppPool" : szappPoolName;
                string app = string.IsNullOrEmpty(szappName) ? "LicenseService" : szappName;

                string strlicenseserviceVDir = Path.Combine(IIS.IISManagerHelper.RootPath, app);

                if (bInitIISEnv)
                    SetupIIS();
                InstallASPNETVDir(app, strlicenseserviceVDir, false);

                // grant permission to the worker process account on cache folder
                string appDataFolder = Path.Combine(strlicenseserviceVDir, "App_Data");
                var accountName = ServiceInstallHelper.GetWPUser();
                //2011-09-16: set it to be full control
                ServiceInstallHelper.ModifyFolderPermission(appDataFolder, accountName, true);

                CreateTempFolderForBrowser();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                Console.Out.WriteLine(ex.Message);
                Console.Out.WriteLine(ex.StackTrace);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Has no bInitIISEnv parameter, so SetupIIS always runs here, which includes creating the
        /// service account again.
        /// </summary>
        public bool InstallOutputService(string szwebsiteServerComment, string szappPoolName, string szappName)
        {
            try
            {
                ServiceInstallHelper.IISAddMIME(szwebsiteServerComment, ".*", "application/octet-stream");

                site = ServiceInstallHelper.ServerComment2Site(szwebsiteServerComment);
                appPoolName = string.IsNullOrEmpty(szappPoolName) ? "DefaultAppPool" : szappPoolName;
                string app = string.IsNullOrEmpty(szappName) ? "KCSNEOutputService" : szappName;

                string strkcsneOutputServiceVDir = Path.Combine(IIS.IISManagerHelper.RootPath, app);
                SetupIIS();
                InstallASPNETVDir(app, strkcsneOutputServiceVDir, false);

                // As in InstallAdminService, the anonymous WebDAV access is removed first and
                // granted again by the EnableWebDAV call below.
                if (manager.Version == IISVersion.V8
                    || manager.Version == IISVersion.V8_5)
                {
                    if (IIS.IISManagerHelper.Version == IISVersion.V8
                        || IIS.IISManagerHelper.Version == IISVersion.V8_5)
                    {
                        var im = manager as IIS.IISV8Manager;
                        if (im.IsWebDAVInstalled())
                        {
                            im.RemoveWebDAVAnynomsAccess(site, remoteBatchApp);
                        }
                    }
                }

                // The folder c:\NESRemoteBatch is created by EnableWebDAV if it does not exist,
                // before the rights below are set.
                InstallASPNETVDir(remoteBatchApp, remoteBatchDir, true);

                // grant full control to the service account on remote batch folder
                ServiceInstallHelper.ModifyFolderPermissionEx(remoteBatchDir, userName, false, FileSystemRights.FullControl);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                Console.Out.WriteLine(ex.Message);
                Console.Out.WriteLine(ex.StackTrace);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns on Require SSL for a fixed list of six virtual directory names on websiteName.
        /// Applications installed under a custom szappName or on another site are not in this list.
        /// </summary>
        public void EnableRequireSSL()
        {
            List<string> virtualDir = new List<string>();

            virtualDir.Add("RENMETOBatMon");
            virtualDir.Add("KCSNEAdminService");
            virtualDir.Add("KCSNEDashboard");
            virtualDir.Add("LicenseService");
            virtualDir.Add("NESDownloads");
            virtualDir.Add("NESUploads");

            foreach (string vDir in virtualDir)
            {
                ServiceInstallHelper.EnableRequireSSLOption(websiteName, vDir);
            }

        }

        /// <summary>
        /// Same as EnableRequireSSL, but for the two directories that InstallOutputService creates
        /// under their default names.
        /// </summary>
        public void OutputServiceEnableRequireSSL()
        {
            List<string> virtualDir = new List<string>();

            virtualDir.Add("KCSNEOutputService");
            virtualDir.Add("NESRemoteBatch");

            foreach (string vDir in virtualDir)
            {
                ServiceInstallHelper.EnableRequireSSLOption(websiteName, vDir);
            }

        }

        /// <summary>
        /// Same sequence as InstallDashboard without a MIME type; it has no WebDAV step and no
        /// extra folder rights.
        /// </summary>
        public bool InstallAppMessageService(string szwebsiteServerComment, string szappPoolName, string szappName, bool bInitIISEnv)
        {
            try
            {
                site = ServiceInstallHelper.ServerComment2Site(szwebsiteServerComment);
                appPoolName = string.IsNullOrEmpty(szappPoolName) ? "DefaultAppPool" : szappPoolName;
                string app = string.IsNullOrEmpty(szappName) ? "AMWServices" : szappName;

                string strappmessageserviceVDir = Path.Combine(IIS.IISManagerHelper.RootPath, app);

                if (bInitIISEnv)
                    SetupIIS();
                InstallASPNETVDir(app, strappmessageserviceVDir, false);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                Console.Out.WriteLine(ex.Message);
                Console.Out.WriteLine(ex.StackTrace);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rewrites one named connection string in a web.config. It returns false only when the
        /// file is missing; errors while loading or saving the XML are not caught, so they reach
        /// the caller. The password parameter hides the field of the same name.
        /// </summary>
        public bool UpdateAppMessageServiceWebConfig(string webConfigFilePath, string server, string database, string username, string password)
        {
            if (!File.Exists(webConfigFilePath))
                return false;
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(webConfigFilePath);
            XmlNode connectionNode = xDoc.SelectSingleNode("configuration/connectionStrings");
            // ToList takes a snapshot first, because removing nodes while enumerating the live
            // ChildNodes list would skip the node after each one removed.
            foreach (XmlNode node in connectionNode.ChildNodes.Cast<XmlNode>().ToList())
            {
                // The comment check comes before the cast to XmlElement, which would fail on a
                // comment node. Whitespace nodes are not loaded because XmlDocument drops
                // insignificant whitespace by default. Every duplicate with this name is removed,
                // not only the first.
                if (node.NodeType != XmlNodeType.Comment
                    && ((XmlElement)node).GetAttribute("name") == "AMWServices.Properties.Settings.AccuranceConnectionString")
                {
                    connectionNode.RemoveChild(node);
                }
            }

            // Trailing NUL characters are trimmed from each value, so "db\0\0" becomes "db". With
            // server S, database D, user U and password P the result is
            // "Provider=SQLOLEDB;server=S;database=D;uid=U;password=P".
            string connectionString = String.Format("Provider=SQLOLEDB;server={0};database={1};uid={2};password={3}",
                server.TrimEnd(new char[] { '\0' }),
                database.TrimEnd(new char[] { '\0' }),
                username.TrimEnd(new char[] { '\0' }),
                password.TrimEnd(new char[] { '\0' }));

            // A single fresh entry is appended after the removals, so the file ends up with
            // exactly one connection string under this name.
            XmlElement element = xDoc.CreateElement("add");
            element.SetAttribute("name", "AMWServices.Properties.Settings.AccuranceConnectionString");
            element.SetAttribute("connectionString", connectionString);
            element.SetAttribute("providerName", "System.Data.SqlClient");
            connectionNode.AppendChild(element);
            xDoc.Save(webConfigFilePath);
            return true;
        }
        /// <summary>
        /// Has no try block, so any exception from the helper reaches the caller.
        /// </summary>
        public void UninstallSSLCertificate()
        {
            //2011-11-03: no existing certificate means uninstall the default certificate failed. 
            //Uninstall should go ahead even though the installation is failed.
            ServiceInstallHelper.UninstallSSLCertificate();
        }
        public void RemoveHttpsBinding()
        {
            ServiceInstallHelper.RemoveHttpsBinding();
        }

        /// <summary>
        /// Every Uninstall method follows this pattern: resolve site and the default names, remove
        /// the virtual directory, then delete its folder recursively. Any exception, including a
        /// missing folder here, is logged and not passed on.
        /// </summary>
        public void UninstallDashboard(string szwebsiteServerComment, string szappPoolName, string szappName)
        {
            try
            {
                site = ServiceInstallHelper.ServerComment2Site(szwebsiteServerComment);
                appPoolName = string.IsNullOrEmpty(szappPoolName) ? "DefaultAppPool" : szappPoolName;
                string app = string.IsNullOrEmpty(szappName) ? "KCSNEDashboard" : szappName;

                string strkcsnedashboardVDir = Path.Combine(IIS.IISManagerHelper.RootPath, app);

                manager.RemoveVirtualDirectory(site, app, appPoolName);
                Directory.Delete(strkcsnedashboardVDir, true);

            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                Console.Out.WriteLine(ex.Message);
                Console.Out.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// Uses the same default app name as InstallBatchMon, so that removal targets the folder
        /// that was installed.
        /// </summary>
        public void UninstallBatchMon(string szwebsiteServerComment, string szappPoolName, string szappName)
        {
            try
            {
                site = ServiceInstallHelper.ServerComment2Site(szwebsiteServerComment);
                appPoolName = string.IsNullOrEmpty(szappPoolName) ? "DefaultAppPool" : szappPoolName;
                string app = string.IsNullOrEmpty(szappName) ? "KCSNEBatchMonService" : szappName;

                string strkcsnebatchmonVDir = Path.Combine(IIS.IISManagerHelper.RootPath, app);

                manager.RemoveVirtualDirectory(site, app, appPoolName);
                Directory.Delete(strkcsnebatchmonVDir, true);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                Console.Out.WriteLine(ex.Message);
                Console.Out.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// Removes the service, downloads and uploads entries, then on IIS 8 or 8.5 with WebDAV
        /// installed removes their anonymous WebDAV access. Each folder is deleted only if it
        /// exists, so a missing one does not stop the removal of the others.
        /// </summary>
        public void UninstallAdminService(string szwebsiteServerComment, string szappPoolName, string szappName)
        {
            try
            {
                site = ServiceInstallHelper.ServerComment2Site(szwebsiteServerComment);
                appPoolName = string.IsNullOrEmpty(szappPoolName) ? "DefaultAppPool" : szappPoolName;
                string app = string.IsNullOrEmpty(szappName) ? "KCSNEAdminService" : szappName;

                string strkcsneadminserviceVDir = Path.Combine(IIS.IISManagerHelper.RootPath, app);
                string strkcsneuploadsVDir = Path.Combine(IIS.IISManagerHelper.RootPath, uploadApp);
                string strkcsnedownloadsVDir = Path.Combine(IIS.IISManagerHelper.RootPath, downloadApp);

                manager.RemoveVirtualDirectory(site, app, appPoolName);
                manager.RemoveVirtualDirectory(site, downloadApp, appPoolName);
                manager.RemoveVirtualDirectory(site, uploadApp, appPoolName);

                if (manager.Version == IISVersion.V8
                    || manager.Version == IISVersion.V8_5)
                {
                    if (IIS.IISManagerHelper.Version == IISVersion.V8
                        || IIS.IISManagerHelper.Version == IISVersion.V8_5)
                    {
                        var im = manager as IIS.IISV8Manager;
                        if (im.IsWebDAVInstalled())
                        {
                            im.RemoveWebDAVAnynomsAccess(site, downloadApp);
                            im.RemoveWebDAVAnynomsAccess(site, uploadApp);
                        }
                    }
                }

                if (Directory.Exists(strkcsneuploadsVDir))
                {
                    Directory.Delete(strkcsneuploadsVDir, true);
                }
                if (Directory.Exists(strkcsnedownloadsVDir))
                {
                    Directory.Delete(strkcsnedownloadsVDir, true);
                }
                if (Directory.Exists(strkcsneadminserviceVDir))
                {
                    Directory.Delete(strkcsneadminserviceVDir, true);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                Console.Out.WriteLine(ex.Message);
                Console.Out.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// Deletes the application folder only if it exists, then removes the shared temporary
        /// folder created at install time.
        /// </summary>
        public void UninstallLicenseService(string szwebsiteServerComment, string szappPoolName, string szappName)
        {
            try
            {
                site = ServiceInstallHelper.ServerComment2Site(szwebsiteServerComment);
                appPoolName = string.IsNullOrEmpty(szappPoolName) ? "DefaultAppPool" : szappPoolName;
                string app = string.IsNullOrEmpty(szappName) ? "LicenseService" : szappName;

                string strlicenseserviceVDir = Path.Combine(IIS.IISManagerHelper.RootPath, app);

                manager.RemoveVirtualDirectory(site, app, appPoolName);
                if (Directory.Exists(strlicenseserviceVDir))
                {
                    Directory.Delete(strlicenseserviceVDir, true);
                }

                DeleteTempFolderForBrowser();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                Console.Out.WriteLine(ex.Message);
                Console.Out.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// Removes the service and remote batch entries and their WebDAV access. Only the service
        /// folder under RootPath is deleted; the remote batch folder at its fixed path stays.
        /// </summary>
        public void UninstallOutputService(string szwebsiteServerComment, string szappPoolName, string szappName)
        {
            try
            {
                site = ServiceInstallHelper.ServerComment2Site(szwebsiteServerComment);
                appPoolName = string.IsNullOrEmpty(szappPoolName) ? "DefaultAppPool" : szappPoolName;
                string app = string.IsNullOrEmpty(szappName) ? "KCSNEOutputService" : szappName;

                string strkcsneOutputServiceVDir = Path.Combine(IIS.IISManagerHelper.RootPath, app);

                manager.RemoveVirtualDirectory(site, app, appPoolName);
                manager.RemoveVirtualDirectory(site, remoteBatchApp, appPoolName);

                if (manager.Version == IISVersion.V8
                    || manager.Version == IISVersion.V8_5)
                {
                    if (IIS.IISManagerHelper.Version == IISVersion.V8
                        || IIS.IISManagerHelper.Version == IISVersion.V8_5)
                    {
                        var im = manager as IIS.IISV8Manager;
                        if (im.IsWebDAVInstalled())
                        {
                            im.RemoveWebDAVAnynomsAccess(site, remoteBatchApp);
                        }
                    }
                }

                Directory.Delete(strkcsneOutputServiceVDir, true);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                Console.Out.WriteLine(ex.Message);
                Console.Out.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// Same pattern as UninstallDashboard: if the folder is missing, the exception is logged
        /// after the virtual directory has already been removed.
        /// </summary>
        public void UninstallAppMessageService(string szwebsiteServerComment, string szappPoolName, string szappName)
        {
            try
            {
                site = ServiceInstallHelper.ServerComment2Site(szwebsiteServerComment);
                appPoolName = string.IsNullOrEmpty(szappPoolName) ? "DefaultAppPool" : szappPoolName;
                string app = string.IsNullOrEmpty(szappName) ? "AMWServices" : szappName;

                string strappmessageserviceVDir = Path.Combine(IIS.IISManagerHelper.RootPath, app);

                manager.RemoveVirtualDirectory(site, app, appPoolName);
                Directory.Delete(strappmessageserviceVDir, true);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                Console.Out.WriteLine(ex.Message);
                Console.Out.WriteLine(ex.StackTrace);
            }
        }
        private void CreateTempFolderForBrowser()
        {
            if (!Directory.Exists(tmpFolder))
            {
                Directory.CreateDirectory(tmpFolder);
            }
            ServiceInstallHelper.ModifyFolderPermission(tmpFolder);
        }
        /// <summary>
        /// Deletes the folder and everything in it; if the folder is absent, nothing happens.
        /// </summary>
        private void DeleteTempFolderForBrowser()
        {
            if (Directory.Exists(tmpFolder))
            {
                Directory.Delete(tmpFolder, true);
            }
        }
    }
}
