/*
 * Exercises InstallerTool together with WebConfigChanger and IISManageTool, using registry values
 * set through TestMachine and config files written under TestMachine.Root. Each test writes its
 * inputs, makes the call under test, then reads the output back as raw XML through LoadXml and
 * Attribute, so the checks see exactly what was saved. The HTTPS rewrite tests cover both a file's
 * first rewrite and files whose bindings already exist. The probe test answers the tool's HTTP
 * request with a local HttpListener.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel.Configuration;
using System.Threading;
using System.Xml;
using RENMETO.Util;
using SelsaVio;
using Xunit;

namespace Tests.SelsaVio
{
    /// <summary>
    /// Calls InstallerTool as the setup program does: created, then one public method at a time.
    /// </summary>
    public class InstallerToolTests
    {
        private const string InetStp = @"SOFTWARE\Microsoft\InetStp";

        private static XmlDocument LoadXml(string path)
        {
            XmlDocument document = new XmlDocument();
            document.Load(path);
            return document;
        }

        /// <summary>
        /// Returns the node's Value, so the XPath must end in an attribute step; an element node's
        /// Value is null, the same result as a missing node.
        /// </summary>
        private static string Attribute(XmlDocument document, string xpath)
        {
            XmlNode node = document.SelectSingleNode(xpath);
            return node == null ? null : node.Value;
        }

        [Fact]
        public void IsCertifiedOSAcceptsMajorVersion10()
        {
            const string CurrentVersion = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            TestMachine.SetKey(CurrentVersion, "CurrentMajorVersionNumber", 10);
            string osName = "";
            // Major version 10 gives return code 1 and writes the display name into osName.
            Assert.Equal(1, new InstallerTool().IsCertifiedOS(ref osName));
            Assert.Equal("Windows 10", osName);

            // Mono's system is not one that the version switch lists, so the name stays.
            TestMachine.SetKey(CurrentVersion, "CurrentMajorVersionNumber", null);
            // With the version value removed, the call returns 0 and leaves osName as the caller
            // set it, so a caller's default name survives.
            osName = "as given";
            Assert.Equal(0, new InstallerTool().IsCertifiedOS(ref osName));
            Assert.Equal("as given", osName);
        }

        /// <summary>
        /// Also covers IISComponentQuery, which these calls go through.
        /// </summary>
        [Theory]
        [InlineData(1)]
        [InlineData(0)]
        public void ComponentChecksAnswerFromTheRegistry(int installed)
        {
            // installed * 8 gives MajorVersion 8 for the installed row and 0 for the other, so one
            // parameter drives the IIS check as well as the component flags.
            TestMachine.SetKey(InetStp, "MajorVersion", installed * 8);
            TestMachine.SetKey(InetStp + @"\Components", "WebDAV", installed, "WindowsAuthentication", installed, "Metabase", installed);
            // The WCF check reads the .NET Framework 3.0 setup key for HTTP activation, not
            // InetStp.
            TestMachine.SetKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.0\Setup\Windows Communication Foundation", "HTTPActivation", installed);
            InstallerTool tool = new InstallerTool();

            Assert.Equal(installed, tool.IsIISInstalled());
            Assert.Equal(installed, tool.IsWebDAVInstalled());
            Assert.Equal(installed, tool.IsWindowsAuthenticationInstalled());
            Assert.Equal(installed, tool.IsIIS6CompatibilityInstalled());
            Assert.Equal(installed, tool.IsWCFInstalled());
        }

        [Fact]
        public void InstallAIServiceRunsTheServiceInstallers()
        {
            InstallerTool tool = new InstallerTool();

            // Uninstalling between the two installs means the 0 returned for TestMachine.Root
            // cannot come from a service still registered by the first call.
            Assert.Equal(1, tool.InstallAIService(KcEnv.AppRootPath));
            tool.UninstallAIService(KcEnv.AppRootPath);
            Assert.Equal(0, tool.InstallAIService(TestMachine.Root));
        }

        [Fact]
        public void ModifyWebConfigurationFileHTTPSMovesSiteConfigsToHttps()
        {
            // The tool finds the web root through PathWWWRoot under InetStp, set below, and each
            // application's web.config in a folder of that application's name beneath it.
            string wwwRoot = Path.Combine(TestMachine.Root, "wwwroot");
            string webConfig = Path.Combine(wwwRoot, "KCSNEDashboard", "web.config");
            Directory.CreateDirectory(Path.GetDirectoryName(webConfig));
            // This config has http addresses in appSettings and in a client endpoint, plus a
            // service endpoint with no bindingConfiguration and no bindings section at all.
            File.WriteAllText(webConfig,
@"<configuration>
  <appSettings><add key='AdminService' value='http://localhost/KCSNEAdminService/NEServerService.svc' /></appSettings>
  <system.serviceModel>
    <client><endpoint address='http://localhost:8080/KCSNEAdminService/NEServerService.svc' binding='basicHttpBinding' contract='INEServerService' name='admin' /></client>
    <services>
      <service name='Dashboard.Service'><endpoint address='' binding='basicHttpBinding' contract='Dashboard.IService' /></service>
    </services>
  </system.serviceModel>
</configuration>");
            // A config that has a basic binding of its own gets TransportSecurity beside it.
            string adminConfig = Path.Combine(wwwRoot, "KCSNEAdminService", "web.config");
            Directory.CreateDirectory(Path.GetDirectoryName(adminConfig));
            // The existing binding's maxReceivedMessageSize is checked afterwards to show that the
            // rewrite adds a binding rather than replacing the bindings already there.
            File.WriteAllText(adminConfig,
@"<configuration><system.serviceModel>
  <bindings><basicHttpBinding><binding name='large' maxReceivedMessageSize='1000000' /></basicHttpBinding></bindings>
  <services><service name='Admin.Service'><endpoint address='' binding='basicHttpBinding' contract='Admin.IService' /></service></services>
</system.serviceModel></configuration>");
            TestMachine.SetKey(InetStp, "PathWWWRoot", wwwRoot);

            new InstallerTool().ModifyWebConfigurationFileHTTPS();

            XmlDocument config = LoadXml(webConfig);
            // Both addresses become https, and the :8080 port of the client address is dropped, so
            // the client uses the default https port 443.
            Assert.Equal("https://localhost/KCSNEAdminService/NEServerService.svc", Attribute(config, "/configuration/appSettings/add/@value"));
            Assert.Equal("https://localhost/KCSNEAdminService/NEServerService.svc", Attribute(config, "//client/endpoint/@address"));
            // The bare service endpoint is pointed at TransportSecurity, and a basicHttpBinding of
            // that name with security mode Transport is created even though the file had no
            // bindings section.
            Assert.Equal("TransportSecurity", Attribute(config, "//services/service/endpoint/@bindingConfiguration"));
            Assert.Equal("Transport", Attribute(config, "//bindings/basicHttpBinding/binding[@name='TransportSecurity']/security/@mode"));

            config = LoadXml(adminConfig);
            Assert.Equal("TransportSecurity", Attribute(config, "//services/service/endpoint/@bindingConfiguration"));
            Assert.Equal("Transport", Attribute(config, "//bindings/basicHttpBinding/binding[@name='TransportSecurity']/security/@mode"));
            // The original binding keeps its size limit, so TransportSecurity sits beside it in
            // the same basicHttpBinding element.
            Assert.Equal("1000000", Attribute(config, "//basicHttpBinding/binding[@name='large']/@maxReceivedMessageSize"));
        }

        [Fact]
        public void RewriteRulesPassOverWhatTheyDoNotChange()
        {
            string path = Path.Combine(TestMachine.Root, "rules.config");
            File.WriteAllText(path,
@"<configuration><system.serviceModel>
  <behaviors><serviceBehaviors><behavior name='b'><serviceDebug /><serviceMetadata httpGetEnabled='true' /></behavior></serviceBehaviors></behaviors>
  <bindings><customBinding><binding name='binary'><httpTransport /></binding></customBinding></bindings>
  <services><service name='S'><endpoint address='' binding='customBinding' bindingConfiguration='binary' contract='IS' /></service></services>
</system.serviceModel></configuration>");
            // Loads this single file through System.Configuration, so the changers work on typed
            // sections such as ServiceModelSectionGroup rather than on raw XML.
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = path }, ConfigurationUserLevel.None);
            ServiceModelSectionGroup serviceModel = ServiceModelSectionGroup.GetSectionGroup(config);

            // Checked in memory: Mono's Save drops behavior extensions and sections left unchanged.
            WebConfigChanger.ModifyBehaviorSection(config, serviceModel);
            WebConfigChanger.ModifyBindingServiceSection(config, serviceModel);

            // OfType picks the metadata element out from beside serviceDebug; the call must switch
            // it from http get to https get.
            ServiceMetadataPublishingElement publish = serviceModel.Behaviors.ServiceBehaviors[0].OfType<ServiceMetadataPublishingElement>().Single();
            Assert.True(publish.HttpsGetEnabled);
            Assert.False(publish.HttpGetEnabled);
            // The endpoint uses customBinding, and its bindingConfiguration stays binary, so
            // ModifyBindingServiceSection does not repoint endpoints of other binding types.
            Assert.Equal("binary", serviceModel.Services.Services[0].Endpoints[0].BindingConfiguration);
        }

        [Fact]
        public void ModifyOutputServiceWebConfigurationFileMovesTheGuardServiceToHttps()
        {
            // The folder ends in a separator, and the config path is built by appending the file
            // name straight to it.
            string folder = Path.Combine(TestMachine.Root, "guard") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            File.WriteAllText(folder + "KCOutputGuardService.exe.config",
@"<configuration>
  <system.serviceModel>
    <bindings><wsHttpBinding><binding name='guardBinding' /></wsHttpBinding></bindings>
    <services>
      <service name='KCOutputGuardService.WCFOutputGuardService'>
        <endpoint address='' binding='wsHttpBinding' bindingConfiguration='guardBinding' contract='IWCFOutputGuardService' />
        <endpoint address='mex' binding='mexHttpBinding' contract='IMetadataExchange' />
        <host><baseAddresses><add baseAddress='http://localhost:8732/OutputGuardService/' /></baseAddresses></host>
      </service>
    </services>
  </system.serviceModel>
</configuration>");

            new InstallerTool().ModifyOutputServiceWebConfigurationFile(folder);

            XmlDocument config = LoadXml(folder + "KCOutputGuardService.exe.config");
            // The wsHttpBinding endpoint moves to a binding named
            // WSHttpBinding_IWCFOutputGuardService with Transport security, the mex endpoint is
            // removed, and the base address moves from http port 8732 to https port 443.
            Assert.Equal("WSHttpBinding_IWCFOutputGuardService", Attribute(config, "//service/endpoint[@binding='wsHttpBinding']/@bindingConfiguration"));
            Assert.Equal("Transport", Attribute(config, "//wsHttpBinding/binding[@name='WSHttpBinding_IWCFOutputGuardService']/security/@mode"));
            Assert.Null(config.SelectSingleNode("//service/endpoint[@address='mex']"));
            Assert.Equal("https://localhost:443/OutputGuardService/", Attribute(config, "//baseAddresses/add/@baseAddress"));

            // A binding of that name already there is switched in place and keeps its settings.
            File.WriteAllText(folder + "KCOutputGuardService.exe.config",
@"<configuration><system.serviceModel>
  <bindings><wsHttpBinding><binding name='WSHttpBinding_IWCFOutputGuardService' maxReceivedMessageSize='1000000' /></wsHttpBinding></bindings>
</system.serviceModel></configuration>");
            // This file has no services section, and the call must still finish and switch the
            // binding.
            new InstallerTool().ModifyOutputServiceWebConfigurationFile(folder);
            config = LoadXml(folder + "KCOutputGuardService.exe.config");
            Assert.Equal("Transport", Attribute(config, "//wsHttpBinding/binding/security/@mode"));
            Assert.Equal("1000000", Attribute(config, "//wsHttpBinding/binding/@maxReceivedMessageSize"));
        }

        [Fact]
        public void EnableRequireSSLOptionSetsSslFlagsForEachApplication()
        {
            // A fresh applicationHost.config means every location found below came from these two
            // calls.
            TestMachine.NewApplicationHostConfig();
            InstallerTool tool = new InstallerTool();

            tool.EnableRequireSSLOption();
            // Together the two calls must cover all eight applications; the loop below checks only
            // that each ends up with sslFlags Ssl, not which call set it.
            tool.EnableRequireSSLOptionForOutputService();

            XmlDocument config = LoadXml(TestMachine.ApplicationHostConfig);
            foreach (string app in new[] { "RENMETOBatMon", "KCSNEAdminService", "KCSNEDashboard", "LicenseService", "NESDownloads", "NESUploads", "KCSNEOutputService", "NESRemoteBatch" })
            {
                // Location paths here are the site name, a slash and the application name, with no
                // leading slash.
                Assert.Equal("Ssl", Attribute(config, "/configuration/location[@path='Default Web Site/" + app + "']/system.webServer/security/access/@sslFlags"));
            }
        }

        [Theory]
        [InlineData(HttpStatusCode.OK, false)]
        [InlineData(HttpStatusCode.Forbidden, true)]
        public void IsUpgradeToHttpsLAProbesTheLocalAdminService(HttpStatusCode answer, bool expected)
        {
            // The listener takes the request IsUpgradeToHttpsLA sends to the local admin service
            // on port 80 and answers with the row's status code; binding port 80 needs the right
            // to listen there.
            using (HttpListener server = new HttpListener())
            {
                server.Prefixes.Add("http://localhost:80/KCSNEAdminService/");
                server.Start();
                // GetContext blocks until a request arrives, so the single request is served on
                // its own thread while the call under test runs on this one.
                Thread responder = new Thread(() =>
                {
                    HttpListenerContext context = server.GetContext();
                    context.Response.StatusCode = (int)answer;
                    context.Response.Close();
                });
                responder.Start();

                // A 200 answer gives false and a 403 Forbidden gives true.
                Assert.Equal(expected, new InstallerTool().IsUpgradeToHttpsLA());
                // The join is capped at five seconds so that a request that never comes does not
                // hang the test.
                responder.Join(5000);
            }
        }

        [Fact]
        public void UpdateAppMessageServiceWebConfigReplacesTheConnectionString()
        {
            const string Name = "AMWServices.Properties.Settings.AccuranceConnectionString";
            string webConfig = Path.Combine(TestMachine.Root, "amw.web.config");
            File.WriteAllText(webConfig,
@"<configuration><connectionStrings>
  <add name='" + Name + @"' connectionString='old' />
  <add name='Other' connectionString='kept' />
</connectionStrings></configuration>");
            IISManageTool tool = new IISManageTool();

            // Server and password carry trailing NUL characters and the expected string has none,
            // so the method strips them before building the connection string.
            Assert.True(tool.UpdateAppMessageServiceWebConfig(webConfig, "db01\0\0", "amw", "sa", "secret\0"));

            XmlDocument config = LoadXml(webConfig);
            XmlNodeList entries = config.SelectNodes("//connectionStrings/add[@name='" + Name + "']");
            // Exactly one entry of that name means the old entry was replaced, not joined by a
            // second one.
            Assert.Equal(1, entries.Count);
            // Provider=SQLOLEDB comes first, followed by the server, database, uid and password
            // keys in that order.
            Assert.Equal("Provider=SQLOLEDB;server=db01;database=amw;uid=sa;password=secret", ((XmlElement)entries[0]).GetAttribute("connectionString"));
            Assert.Equal("kept", Attribute(config, "//connectionStrings/add[@name='Other']/@connectionString"));
            // A missing file gives false rather than throwing.
            Assert.False(tool.UpdateAppMessageServiceWebConfig(Path.Combine(TestMachine.Root, "missing.config"), "s", "d", "u", "p"));
        }
    }
}
