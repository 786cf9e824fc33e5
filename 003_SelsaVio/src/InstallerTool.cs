/*
 * Provides the installer steps for a set of IIS-hosted services and two Windows services as public
 * methods. Most of them forward to a shared IIS tool, a service install helper or an IIS component
 * query and turn the bool result into 1 or 0. Constructing an instance replaces the process-wide
 * certificate validation callback, so the HTTP probes in IsHttpsConnection go through
 * AcceptAllCertifications from then on, as does any other HttpWebRequest in the process. The HTTPS
 * upgrade checks probe fixed localhost service URLs first over http and then over https. The
 * web.config rewrite resolves the web root through IIS or the registry and hands it to the shared
 * WebConfigChanger instance, and the service start and stop methods act only from the Stopped or
 * Running state.
 */
using System;
using System.IO;
using System.ServiceModel.Configuration;
using System.Collections;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Management;
using RENMETO.Installer.Customise;
using RENMETO.Installer.Customise.InstallHelper;
using RENMETO.Installer.Customise.IIS;
using System.Net.Security;
using System.Text.RegularExpressions;
using System.Linq;

namespace SelsaVio
{
    public class InstallerTool
    {
        /// <summary>
        /// Most public methods report through these ints rather than bool: 1 when the underlying
        /// helper returned true, 0 when it returned false.
        /// </summary>
        private const int BOOL_TRUE = 1;
        private const int BOOL_FALSE = 0;
        /// <summary>
        /// One IIS tool instance is shared by every install, uninstall, SSL and binding method of
        /// this object, and one config changer by both web.config rewrite methods.
        /// </summary>
        private IISManageTool iistool = new IISManageTool();
        private WebConfigChanger webConfig = new WebConfigChanger();
        /// <summary>
        /// AddHttpsBinding sets this to true before the binding is attempted, so it stays true even
        /// when adding the binding fails. Nothing in this class sets it back to false.
        /// </summary>
        public bool IsHttps = false;

        /// <summary>
        /// Returns true at once when the chain raised no policy errors. For any policy error the
        /// decision rests only on the sender and its URI, not on which error occurred.
        /// </summary>
        public static bool AcceptAllCertifications(object sender, X509Certificate certification, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }
            // 仅对本机服务的探测请求放行自签名证书
            HttpWebRequest request = sender as HttpWebRequest;
            // A sender that is not an HttpWebRequest, or a request whose URI is not loopback, gets
            // false for any policy error.
            return request != null && request.RequestUri != null && request.RequestUri.IsLoopback;
        }

        public InstallerTool()
        {
            // The static callback is assigned, not combined, so the last assignment made anywhere
            // in the process decides certificate validation for every HttpWebRequest.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptAllCertifications);
        }

        /// <summary>
        /// 注册 WCF 服务
        /// </summary>
        public int RegisterWCF()
        {
            // Returns 1 whenever the helper returns at all; a failure can only reach the caller as
            // an exception from the helper.
            ServiceInstallHelper.RegisterWCFIntoIIS();
            return BOOL_TRUE;
        }


        public int ModifyMachineKeyACL(string keyContainerName)
        {
            // The container name is passed through unchanged; the helper's bool becomes 1 or 0.
            bool bRet = ServiceInstallHelper.ModifyMachineKeyACL(keyContainerName);

            return bRet ? BOOL_TRUE : BOOL_FALSE;
        }

        public int AddNSReservation()
        {
            // AddNSReservation and RemoveNSReservation form a pair and take no arguments, so the
            // reservation details are decided entirely by the helper.
            bool bRet = ServiceInstallHelper.AddNSReservation();

            return bRet ? BOOL_TRUE : BOOL_FALSE;
        }

        public int RemoveNSReservation()
        {
            bool bRet = ServiceInstallHelper.RemoveNSReservation();

            return bRet ? BOOL_TRUE : BOOL_FALSE;
        }

        /// <summary>
        /// osName receives the WMI Caption of the first Win32_OperatingSystem row, or "Unknown"
        /// when no row comes back. The ref value passed in is overwritten either way.
        /// </summary>
        public int GetOS(ref string osName)
        {
            using (var searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
            using (ManagementObjectCollection rows = searcher.Get())
            {
                object caption = rows.Cast<ManagementObject>().Select(mo => mo.GetPropertyValue("Caption")).FirstOrDefault();
                osName = caption != null ? caption.ToString() : "Unknown";
            }

            // Every occurrence of "Microsoft " is removed. For example, "Microsoft Windows Server
            // 2012 R2 Standard" becomes "Windows Server 2012 R2 Standard".
            osName = osName.Replace("Microsoft ", "");
            // The version is encoded as major*100+minor, taken from Environment.OSVersion rather
            // than from WMI. For example, 6.1 gives 601 and 6.3 gives 603.
            return (Environment.OSVersion.Version.Major * 100 + Environment.OSVersion.Version.Minor);
        }
        /// <summary>
        /// Returns 1 for Windows 10, for Server 2012 on X86, and for Server 2003, 2003 R2, 2008,
        /// 2008 R2 or 2012 on X64. Everything else returns 0, including Windows 7 and 8, even
        /// though osName is still set for them.
        /// </summary>
        public int IsCertifiedOS(ref string osName)
        {
            string strVersion = "";

            Platform platform = KcOSInfoHelper.GetOSPlatform();
            WindowsVersion version = KcOSInfoHelper.GetOSVersion();
            // The registry value CurrentMajorVersionNumber is checked before the helper's version
            // enum. When that value is absent, strVersion stays empty and the enum path decides.
            RegistryKey sOSVersion = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
            if (sOSVersion.GetValue("CurrentMajorVersionNumber") != null)
                strVersion = sOSVersion.GetValue("CurrentMajorVersionNumber").ToString();
            // The key is closed before any return, so the Windows 10 early exit does not leave it
            // open.
            sOSVersion.Close();
            if (strVersion.Equals("10"))
            {
                osName = "Windows 10";
                return BOOL_TRUE;
            }
            // A version with no case here leaves osName as the caller passed it in, and the
            // platform check below still runs.
            switch (version)
            {
                case WindowsVersion.Win32s:
                    osName = "Windows32s";
                    break;
                case WindowsVersion.Windows95:
                    osName = "Windows95";
                    break;
                case WindowsVersion.Windows95osr2:
                    osName = "Windows95OSR2";
                    break;
                case WindowsVersion.Windows98:
                    osName = "Windows98";
                    break;
                case WindowsVersion.Windows98se:
                    osName = "Windows98SE";
                    break;
                case WindowsVersion.WindowsMillennium:
                    osName = "WindowsMillennium";
                    break;
                case WindowsVersion.WindowsNT351:
                    osName = "WindowsNT351";
                    break;
                case WindowsVersion.WindowsNT40:
                    osName = "WindowsNT40";
                    break;
                case WindowsVersion.WindowsNT40Server:
                    osName = "WindowsNT40 Server";
                    break;
                case WindowsVersion.Windows2000:
                    osName = "Windows 2000";
                    break;
                case WindowsVersion.WindowsXP:
                    osName = "Windows XP";
                    break;
                case WindowsVersion.WindowsXPx64:
                    osName = "Windows XP Pro(x64)";
                    break;
                case WindowsVersion.WindowsHomeServer:
                    osName = "Windows Home Server";
                    break;
                case WindowsVersion.WindowsServer2003:
                    osName = "Windows Server 2003";
                    break;
                case WindowsVersion.WindowsServer2003r2:
                    osName = "Windows Server 2003 R2";
                    break;
                case WindowsVersion.WindowsVista:
                    osName = "Windows Vista";
                    break;
                case WindowsVersion.WindowsServer2008:
                    osName = "Windows Server 2008";
                    break;
                case WindowsVersion.WindowsServer2008r2:
                    osName = "Windows Server 2008 R2";
                    break;
				case WindowsVersion.Windows7:
					osName = "Windows 7";
					break;
				case WindowsVersion.WindowsServer2012:
					osName = "Windows Server 2012";
					break;
				case WindowsVersion.Windows8:
					osName = "Windows 8";
					break;
            }
            // Platforms other than X86 and X64 fall straight through to 0.
            if (platform == Platform.X86)
            {
                if (version == WindowsVersion.WindowsServer2012)
                    return BOOL_TRUE;
            }
            else if (platform == Platform.X64)
            {
                if (version == WindowsVersion.WindowsServer2003
                    || version == WindowsVersion.WindowsServer2003r2
                    || version == WindowsVersion.WindowsServer2008
                    || version == WindowsVersion.WindowsServer2008r2
                    || version == WindowsVersion.WindowsServer2012)
                    return BOOL_TRUE;
            }
            return BOOL_FALSE;
        }

        public int IsIISInstalled()
        {
            // The IsXxxInstalled methods below only query IIS components; none of them installs
            // anything.
            bool bRet = IISComponentQuery.IsIISInstalled();

            return bRet ? BOOL_TRUE : BOOL_FALSE;
        }



        public int IsWebDAVInstalled()
        {
            bool bRet = IISComponentQuery.IsWebDAVInstalled();

            return bRet ? BOOL_TRUE : BOOL_FALSE;
        }
        public int IsWindowsAuthenticationInstalled()
        {
            bool bRet = IISComponentQuery.IsWindowsAuthenticationInstalled();

            return bRet ? BOOL_TRUE : BOOL_FALSE;
        }
        public int IsIIS6CompatibilityInstalled()
        {
            bool bRet = IISComponentQuery.IsIIS6CompatibilityInstalled();

            return bRet ? BOOL_TRUE : BOOL_FALSE;
        }

        public int IsWCFInstalled()
        {
            bool bRet = IISComponentQuery.IsWCFInstalled();

            return bRet ? BOOL_TRUE : BOOL_FALSE;
        }

        public int InstallSSLCertificate(string strCertificatePath)
        {
            bool bRet = iistool.InstallSSLCertificate(strCertificatePath);

            return bRet ? BOOL_TRUE : BOOL_FALSE;
        }

        public int AddHttpsBinding()
        {
            // The flag is set before the call, so it records that an HTTPS binding was requested,
            // not that it succeeded.
            IsHttps = true;
            bool bRet = iistool.AddHttpsBinding();

            return bRet ? BOOL_TRUE : BOOL_FALSE;
        }

        /// <summary>
        /// The name, pool, application and bInitIISEnv arguments are forwarded unchanged. The same
        /// shape is used by the BatchMon, AdminService, LicenseService and AppMessageService
        /// installers below.
        /// </summary>
        public int InstallDashboard(string szwebsiteServerComment, string szappPoolName, string szappName, bool bInitIISEnv)
        {
            bool bRet = iistool.InstallDashboard(szwebsiteServerComment, szappPoolName, szappName,bInitIISEnv);

            return bRet ? BOOL_TRUE : BOOL_FALSE;
        }
        public int InstallBatchMon(string szwebsiteServerComment, string szappPoolName, string szappName,bool bInitIISEnv)
        {
            bool bRet = iistool.InstallBatchMon(szwebsiteServerComment, szappPoolName, szappName, bInitIISEnv);

            return bRet ? BOOL_TRUE : BOOL_FALSE;
        }
        public int InstallAdminService(string szwebsiteServerComment, string szappPoolName, string szappName, bool bInitIISEnv)
        {
            bool bRet = iistool.InstallAdminService(szwebsiteServerComment, szappPoolName, szappName, bInitIISEnv);

            return bRet ? BOOL_TRUE : BOOL_FALSE;
        }
        public int InstallLicenseService(string szwebsiteServerComment, string szappPoolName, string szappName, bool bInitIISEnv)
        {
            bool bRet = iistool.InstallLicenseService(szwebsiteServerComment, szappPoolName, szappName, bInitIISEnv);

            return bRet ? BOOL_TRUE : BOOL_FALSE;
        }
        /// <summary>
        /// Unlike its siblings this takes no bInitIISEnv flag, so that choice rests with the IIS
        /// tool.
        /// </summary>
        public int InstallOutputService(string szwebsiteServerComment, string szappPoolName, string szappName)
        {
            bool bRet = iistool.InstallOutputService(szwebsiteServerComment, szappPoolName, szappName);

            return bRet ? BOOL_TRUE : BOOL_FALSE;
        }
        public int InstallAppMessageService(string szwebsiteServerComment, string szappPoolName, string szappName, bool bInitIISEnv)
        {
            bool bRet = iistool.InstallAppMessageService(szwebsiteServerComment, szappPoolName, szappName, bInitIISEnv);

            return bRet ? BOOL_TRUE : BOOL_FALSE;
        }

        /// <summary>
        /// 把网站目录下web.config文件中的url改成https开头
        /// </summary>
        public void ModifyWebConfigurationFileHTTPS()
        {
            // When IIS reports an empty root, the path falls back to PathWWWRoot under the InetStp
            // key. If that read throws because the key or value is missing, the exception is
            // swallowed and the empty path goes on to WebConfigFileModify.
            string strWWWRoot = GetWWWRootFolder();
            if (strWWWRoot.Length == 0)
            {
                try
                {
                    using (RegistryKey inetStp = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\InetStp"))
                        strWWWRoot = inetStp.GetValue("PathWWWRoot").ToString();
                }
                catch (Exception ex) { }
            }
            webConfig.WebConfigFileModify(strWWWRoot);
        }

        public void ModifyOutputServiceWebConfigurationFile(string path)
        {
            webConfig.OutputServiceWebConfigModify(path);
        }

        /// <summary>
        /// Returns true when the admin service endpoint answers over https, or when its http probe
        /// failed with a 403 or a connection failure; see IsHttpsConnection.
        /// </summary>
        public bool IsUpgradeToHttpsLA()
        {
            if (IsHttpsConnection("http://localhost/KCSNEAdminService/NEServerService.svc"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A URL that already starts with https counts as HTTPS without any request. For an http
        /// URL, a successful http probe gives false. Otherwise the https form is probed and success
        /// gives true. If both probes fail, the result is still true when the first (http) failure
        /// message mentions 403 or "Unable to connect".
        /// </summary>
        private static bool IsHttpsConnection(string requestURL)
        {
            bool isOnHTTPS = false;
            if (!requestURL.StartsWith("https", StringComparison.CurrentCultureIgnoreCase))
            {
                string strMsg = "";
                string strMsg1 = "";
                // 1 检验在http连接下服务是否在线
                if (!IsRemoteServerOnline(requestURL, ref strMsg))
                {
                    requestURL = Regex.Replace(requestURL, "http:", "https:", RegexOptions.IgnoreCase);
                    // 2 如果http不在线，检验https是否在线
                    if (IsRemoteServerOnline(requestURL, ref strMsg1))
                    {
                        isOnHTTPS = true;
                    }
                    else if (strMsg.Contains("403") || strMsg.Contains("Unable to connect")) // 3 如果https不在线，看云级管理服务是否停掉
                    {
                        isOnHTTPS = true;
                    }

                }


            }
            else
            {
                isOnHTTPS = true;
            }
            return isOnHTTPS;
        }


        /// <summary>
        /// Online means a 200 response within 15 seconds. Any other status, a timeout or a
        /// connection error gives false and copies the exception message into exceptionMessage,
        /// which is left untouched on success.
        /// </summary>
        private static bool IsRemoteServerOnline(string requestURL, ref string exceptionMessage)
        {
            bool isOnline = true;
            HttpWebResponse response = null;

            try
            {
                // A non-http scheme makes the cast yield null. The Timeout assignment then throws,
                // and the catch reports the URL as offline.
                HttpWebRequest request = System.Net.WebRequest.Create(requestURL) as HttpWebRequest;

                request.Timeout = 15000;// Timeout set to 15s
                // HttpWebRequest throws WebException for 4xx and 5xx replies, so a 403 reaches the
                // catch with the status code in its message. That message is what
                // IsHttpsConnection inspects.
                response = request.GetResponse() as HttpWebResponse;
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new Exception("http response status incorrect!");
                }
            }
            catch (Exception ex)
            {
                isOnline = false;
                exceptionMessage = ex.Message;
            }
            finally
            {
                // The response is closed even when the status check threw after GetResponse, which
                // releases the connection.
                if (response != null)
                {
                    response.Close();
                }
            }
            return isOnline;
        }

        public bool IsUpgradeToHttpsBOS()
        {
            // Same check as IsUpgradeToHttpsLA, against the output service endpoint.
            if (IsHttpsConnection("http://localhost/KCSNEOutputService/NEServerService.svc"))
            {
                return true;
            }

            return false;
        }

        public void EnableRequireSSLOption()
        {
            // EnableRequireSSLOption covers the web services and
            // EnableRequireSSLOptionForOutputService the output service. Each simply forwards to
            // the IIS tool and reports nothing back.
            iistool.EnableRequireSSL();
        }

        public void EnableRequireSSLOptionForOutputService()
        {
            iistool.OutputServiceEnableRequireSSL();
        }


        public void UninstallSSLCertificate()
        {
            // Uninstall and remove methods are void, so any failure inside the IIS tool can only
            // reach the caller as an exception.
            iistool.UninstallSSLCertificate();
        }

        public void RemoveHttpsBinding()
        {
            iistool.RemoveHttpsBinding();
        }

        public void UninstallBatchMon(string szwebsiteServerComment, string szappPoolName, string szappName)
        {
            iistool.UninstallBatchMon(szwebsiteServerComment, szappPoolName, szappName);
        }
        public void UninstallDashboard(string szwebsiteServerComment, string szappPoolName, string szappName)
        {
            iistool.UninstallDashboard(szwebsiteServerComment, szappPoolName, szappName);
        }
        public void UninstallAdminService(string szwebsiteServerComment, string szappPoolName, string szappName)
        {
            iistool.UninstallAdminService(szwebsiteServerComment, szappPoolName, szappName);
        }
        public void UninstallLicenseService(string szwebsiteServerComment, string szappPoolName, string szappName)
        {
            iistool.UninstallLicenseService(szwebsiteServerComment, szappPoolName, szappName);
        }
        public void UninstallOutputService(string szwebsiteServerComment, string szappPoolName, string szappName)
        {
            iistool.UninstallOutputService(szwebsiteServerComment, szappPoolName, szappName);
        }
        public void UninstallAppMessageService(string szwebsiteServerComment, string szappPoolName, string szappName)
        {
            iistool.UninstallAppMessageService(szwebsiteServerComment, szappPoolName, szappName);
        }
        public void DeleteUser()
        {
            iistool.DeleteUser();
        }
        /// <summary>
        /// 安装EventLog
        /// </summary>
        /// <param name="outputGuardFolder">KCOutputGuardService.exe路径</param>
        public int InstallEventLog(string outputGuardFolder)
        {
            // The second argument true selects install. The Uninstall methods below pass false
            // with the same file names.
            bool bRet = ServiceInstallHelper.InstallAssembly(Path.Combine(outputGuardFolder, "NEEventLogSourceInstaller.dll"), true);

            return bRet ? BOOL_TRUE : BOOL_FALSE;
        }

        /// <summary>
        /// 安装输出守卫服务
        /// </summary>
        /// <param name="outputGuardFolder">KCOutputGuardService.exe路径</param>
        public int InstallGuardService(string outputGuardFolder)
        {
            // 先卸载服务 再安装
            ServiceInstallHelper.DeleteService("OutputGuardService");
            // The delete's result is not checked; only the install result decides between 1 and 0.
            bool bRet = ServiceInstallHelper.InstallAssembly(Path.Combine(outputGuardFolder, "KCOutputGuardService.exe"), true);

            return bRet ? BOOL_TRUE : BOOL_FALSE;
        }

        /// <summary>
        /// 安装自动导入服务
        /// </summary>
        /// <param name="aiServiceFolder">KCAIService.exe路径</param>
        public int InstallAIService(string aiServiceFolder)
        {
            // 先卸载服务 再安装
            ServiceInstallHelper.DeleteService("KCAutoImportService");
            // Same delete-then-install order as InstallGuardService, using the service name
            // written out here.
            bool bRet = ServiceInstallHelper.InstallAssembly(Path.Combine(aiServiceFolder, "KCAIService.exe"), true);
            return bRet ? BOOL_TRUE : BOOL_FALSE;
        }

        /// <summary>
        /// 启动输出守卫服务
        /// </summary>
        public void StartOutputGuardService()
        {
            // The name comes from WebConfigChanger.ServiceName and is matched ignoring case. When
            // no service matches, the method does nothing.
            ServiceController service = ServiceController.GetServices().FirstOrDefault(item => string.Compare(item.ServiceName, WebConfigChanger.ServiceName, true) == 0);
            if (service != null)
            {
                try
                {
                    // Only a Stopped service is started; StartPending, Paused and other states are
                    // left alone. WaitForStatus throws after 60 seconds if Running is not reached,
                    // and with no catch here that exception goes to the caller after the finally
                    // closes the controller.
                    if (service.Status == ServiceControllerStatus.Stopped)
                    {
                        // 启动该服务
                        service.Start();
                        // 等服务完全启动完成
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                    }
                }
                finally
                {
                    service.Close();
                }
            }
        }

        /// <summary>
        /// 停止输出守卫服务
        /// </summary>
        public void StopOutputGuardService()
        {
            ServiceController service = ServiceController.GetServices().FirstOrDefault(item => string.Compare(item.ServiceName, WebConfigChanger.ServiceName, true) == 0);
            if (service != null)
            {
                try
                {
                    // The stop is only requested, not awaited, so the service may still be
                    // stopping when this returns. Unlike StopAIService, exceptions reach the
                    // caller.
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        service.Stop();
                    }
                }
                finally
                {
                    service.Close();
                }
            }
        }

        /// <summary>
        /// 启动自动导入服务
        /// </summary>
        public void StartAIService()
        {
            // Same lookup and start as StartOutputGuardService, but every exception is caught and
            // written only to debug output, including the timeout from the 60-second wait.
            ServiceController service = ServiceController.GetServices().FirstOrDefault(item => string.Compare(item.ServiceName, "KCAutoImportService", true) == 0);
            if (service != null)
            {
                try
                {
                    if (service.Status == ServiceControllerStatus.Stopped)
                    {
                        // 启动该服务
                        service.Start();
                        // 等服务完全启动完成
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                    }
                }
                catch (Exception ex) {
                    //ignore 避免启动出现问题导致安装被打断
                    Debug.WriteLine("Start service KCAutoImportService Fail and exception:"+ex.Message +"Stack trace:"+ex.StackTrace);
                }
                finally
                {
                    service.Close();
                }
            }
        }

        /// <summary>
        /// 停止自动导入服务
        /// </summary>
        public void StopAIService()
        {
            ServiceController service = ServiceController.GetServices().FirstOrDefault(item => string.Compare(item.ServiceName, "KCAutoImportService", true) == 0);
            if (service != null)
            {
                try
                {
                    // The stop is not awaited, and any exception from Stop is caught and only
                    // written to debug output.
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        service.Stop();
                    }
                }
                catch (Exception ex)
                {
                    //ignore 避免服务停掉中出现问题导致安装被打断
                    Debug.WriteLine("Stop service KCAutoImportService Fail and exception:" + ex.Message + "Stack trace:" + ex.StackTrace);
                }
                finally
                {
                    service.Close();
                }
            }
        }
        /// <summary>
        /// 卸载EventLog
        /// </summary>
        /// <param name="outputGuardFolder">KCOutputGuardService.exe路径</param>
        public void UninstallEventLog(string outputGuardFolder)
        {
            // Passing false undoes the registration InstallEventLog made from the same file.
            // Nothing is returned, so the result is not reported.
            ServiceInstallHelper.InstallAssembly(Path.Combine(outputGuardFolder, "NEEventLogSourceInstaller.dll"), false);
        }

        /// <summary>
        /// 卸载输出守卫服务
        /// </summary>
        /// <param name="outputGuardFolder">KCOutputGuardService.exe路径</param>
        public void UninstallGuardService(string outputGuardFolder)
        {
           // Same uninstall call for the guard service executable. Unlike the install path, no
           // DeleteService step runs here.
           ServiceInstallHelper.InstallAssembly(Path.Combine(outputGuardFolder, "KCOutputGuardService.exe"), false);
        }

        /// <summary>
        /// 卸载自动导入服务
        /// </summary>
        /// <param name="aiServiceFolder">KCAIService.exe路径</param>
        public void UninstallAIService(string aiServiceFolder)
        {
            ServiceInstallHelper.InstallAssembly(Path.Combine(aiServiceFolder, "KCAIService.exe"), false);
        }

        /// <summary>
        /// ModifyWebConfigurationFileHTTPS treats an empty result from this method as unknown and
        /// falls back to the registry.
        /// </summary>
        public string GetWWWRootFolder()
        {
            return IISManagerHelper.RootPath;
        }

        /// <summary>
        /// Names are appended to the caller's list without clearing it, so a second call duplicates
        /// every entry. The ref parameter itself is never reassigned.
        /// </summary>
        public void GetWebsiteList(ref ArrayList websitelist)
        {
            foreach (string item in ServiceInstallHelper.GetWebsiteServerCommentList())
            {
                websitelist.Add(item);
            }
        }

        public void GetAppPoolList(ref ArrayList apppoollist)
        {
            foreach (string item in ServiceInstallHelper.GetAppPoolList())
            {
                apppoollist.Add(item);
            }
        }

        /// <summary>
        /// Returns the item's string form. i must lie in 0..Count-1 or ArrayList throws, and a null
        /// item throws on ToString.
        /// </summary>
        public string GetArrayItem(ArrayList al, int i)
        {
            return al[i].ToString();
        }
    }
}
