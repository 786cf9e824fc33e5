/*
 * Rewrites WCF configuration files so that services and clients use HTTPS. WebConfigFileModify
 * opens the web.config in each direct subfolder of a web root. When the file defines client
 * endpoints, service behaviors or services, four static passes run in order: app-setting URLs,
 * client endpoint addresses and DNS identities, metadata publishing, then bindings with the
 * services' endpoint binding configurations. OutputServiceWebConfigModify makes similar changes to
 * the guard service's own exe config and reuses the behavior pass. The static passes change only
 * the in-memory Configuration and catch and log their own exceptions; the two entry methods write
 * the result with Save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace SelsaVio
{
    public class WebConfigChanger
    {
        /// <summary>
        /// InstallerTool also uses this name to find the Windows service it starts and stops.
        /// </summary>
        public const string ServiceName = "OutputGuardService";

        public void WebConfigFileModify(string root)
        {
            // Only the direct subfolders of root are visited, never root itself or deeper levels.
            // An empty or missing root makes GetDirectories throw before the loop, and that
            // exception is not caught here.
            string[] folders = Directory.GetDirectories(root);
            foreach (string folder in folders)
            {
                // A folder with no web.config is skipped, so Save writes no config file there.
                string[] aryFile = Directory.GetFiles(folder, "web.config");
                if (aryFile.Length == 0)
                    continue;
                string strConfigPath = folder + @"\web.config";

                try
                {
                    #region Read and Modify For Open Source
                    // Mapping the file as an exe configuration lets the Configuration API read and
                    // write a web.config by path, without IIS.
                    Configuration config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = strConfigPath }, ConfigurationUserLevel.None);
                    ServiceModelSectionGroup serviceModel = ServiceModelSectionGroup.GetSectionGroup(config);
                    // A file with none of these three sections is opened and saved but left
                    // unchanged.
                    if (serviceModel.Client.Endpoints.Count != 0
                            || serviceModel.Behaviors.ServiceBehaviors.Count != 0
                            || serviceModel.Services.Services.Count != 0)
                    {
                        ModifyAppSetting(config);
                        ModifyClientSection(config, serviceModel);
                        ModifyBehaviorSection(config, serviceModel);
                        ModifyBindingServiceSection(config, serviceModel);
                    }
                    #endregion
                    // Any exception from opening, the passes or Save is logged, and the loop moves
                    // on to the next folder.
                    config.Save();
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message);
                    Console.Out.WriteLine(e.Message);
                    Console.Out.WriteLine(e.StackTrace);
                }
            }
        }

        public static void ModifyAppSetting(Configuration config)
        {
            try
            {
                string strValue = "";
                // AppSetting中的信息读取
                foreach (KeyValueConfigurationElement setting in config.AppSettings.Settings)
                {
                    string strkey = setting.Key;
                    strValue = config.AppSettings.Settings[strkey].Value;

                    if (strValue.Contains("http://"))
                    {
                        strValue = strValue.Replace("http://", "https://");
                    }

                    config.AppSettings.Settings[strkey].Value = strValue;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
                Console.Out.WriteLine(e.Message);
                Console.Out.WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// ServiceClientなどのmqueryやConfigを少し修正する()
        /// </summary>
        public static void ModifyClientSection(Configuration config, ServiceModelSectionGroup serviceModel)
        {
            try
            {
                foreach (ChannelEndpointElement endpoint in serviceModel.Client.Endpoints)
                {
                    if (endpoint.Identity.Dns.Value == "localhost")
                    {
                        endpoint.Identity.Dns.Value = "";
                    }

                    endpoint.Address = new Uri(Regex.Replace(endpoint.Address.ToString(), @"http://localhost:[0-9]+/", "https://localhost:443/"));
                }
            }
            catch (Exception e)
            {

                Trace.WriteLine(e.Message);
                Console.Out.WriteLine(e.Message);
                Console.Out.WriteLine(e.StackTrace);
            }
        }

        #region Modify Behavior Section
        /// <summary>
        /// Every service behavior's metadata publishing element ends with HTTPS GET on and HTTP GET
        /// off. The OfType loop runs once per extension, each time over the whole behavior, but it
        /// makes the same assignments each time, so the number of extensions does not change the
        /// result. Errors inside a behavior are dropped silently, and only errors outside that
        /// inner try reach the log.
        /// </summary>
        public static void ModifyBehaviorSection(Configuration config, ServiceModelSectionGroup serviceModel)
        {
            try
            {

                ServiceBehaviorElementCollection behaviors = serviceModel.Behaviors.ServiceBehaviors;

                for (int i = 0; i < behaviors.Count; i++)
                {
                    ServiceBehaviorElement behavior = behaviors[i];
                    foreach (BehaviorExtensionElement extension in behavior)
                    {
                        try
                        {
                            // Only the metadata publishing element is changed; the other
                            // extension elements of the behavior are passed over.
                            foreach (ServiceMetadataPublishingElement publish in behavior.OfType<ServiceMetadataPublishingElement>())
                            {
                                if (!publish.HttpsGetEnabled)
                                {
                                    // HTTPS有效化
                                    publish.HttpsGetEnabled = true;
                                }
                                if (publish.HttpGetEnabled)
                                {// HTTP不可使用
                                    publish.HttpGetEnabled = false;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                        }
                    }
                }
            }
            catch (Exception e)
            {

                Trace.WriteLine(e.Message);
                Console.Out.WriteLine(e.Message);
                Console.Out.WriteLine(e.StackTrace);
            }

        }
        #endregion

        /// <summary>
        /// ServiceClientなどのmqueryやConfigを少し修正する()
        /// </summary>
        public static void ModifyBindingServiceSection(Configuration config, ServiceModelSectionGroup serviceModel)
        {
            BasicHttpBindingElement httpBinding = new BasicHttpBindingElement();
            string customBindingHttpsName = "";
            #region Bindings

            try
            {

                BindingsSection bindSection = serviceModel.Bindings;
                // The name is kept only if a custom binding named exactly customBindingHttps
                // exists. Otherwise it stays empty, and custom-binding endpoints below keep their
                // configuration.
                foreach (CustomBindingElement candidate in serviceModel.Bindings.CustomBinding.Bindings)
                {
                    if (candidate.Name == "customBindingHttps")
                    {
                        customBindingHttpsName = candidate.Name;
                    }
                }

                foreach (BindingCollectionElement collection in bindSection.BindingCollections)
                {
                    // Applies only when there are no configured custom bindings. If a basic binding
                    // named TransportSecurity already exists, only the name is set and nothing is
                    // added, so endpoints then reference that binding.
                    if (collection.BindingName == "basicHttpBinding" && bindSection.CustomBinding.ConfiguredBindings.Count == 0)
                    {
                        if (bindSection.BasicHttpBinding.ContainsKey("TransportSecurity"))
                        {
                            httpBinding.Name = "TransportSecurity";
                        }
                        else
                        {
                            // The new basic binding uses transport security with no client
                            // credential.
                            httpBinding.Name = "TransportSecurity";
                            httpBinding.Security.Mode = BasicHttpSecurityMode.Transport;
                            httpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
                            bindSection.BasicHttpBinding.Bindings.Add(httpBinding);
                        }
                    }

                    // Every configured wsHttpBinding is switched in place to transport security,
                    // with no client or proxy credential and an empty realm.
                    if (collection.BindingName == "wsHttpBinding" && bindSection.WSHttpBinding.ConfiguredBindings.Count > 0)
                    {
                        foreach (WSHttpBindingElement binding in bindSection.WSHttpBinding.Bindings)
                        {
                            binding.Security.Mode = SecurityMode.Transport;
                            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
                            binding.Security.Transport.ProxyCredentialType = HttpProxyCredentialType.None;
                            binding.Security.Transport.Realm = "";
                        }
                    }
                }
            }
            catch (Exception e)
            {

                Trace.WriteLine(e.Message);
                Console.Out.WriteLine(e.Message);
                Console.Out.WriteLine(e.StackTrace);
            }
            #endregion

            #region services

            try
            {
                // service section
                ServicesSection section = serviceModel.Services;

                // The counts are read once, which holds here because endpoints are only changed,
                // never added or removed.
                for (int i = 0, servicesCount = section.Services.Count; i < servicesCount; i++)
                {
                    for (int j = 0, endpointCount = section.Services[i].Endpoints.Count; j < endpointCount; j++)
                    {
                        ServiceEndpointElement endpoint = section.Services[i].Endpoints[j];

                        // Only basic endpoints with an empty bindingConfiguration are pointed at
                        // TransportSecurity; endpoints already naming a binding keep it. If the
                        // basic branch above never ran, they get whatever name the freshly
                        // constructed element carries.
                        if (endpoint.Binding == "basicHttpBinding" && endpoint.BindingConfiguration == "")
                        {
                            endpoint.BindingConfiguration = httpBinding.Name;
                        }
                        else if (endpoint.Binding == "customBinding" && customBindingHttpsName != "")
                        {
                            endpoint.BindingConfiguration = customBindingHttpsName;
                        }
                    }
                }


            }
            catch (Exception e)
            {

                Trace.WriteLine(e.Message);
                Console.Out.WriteLine(e.Message);
                Console.Out.WriteLine(e.StackTrace);
            }
            #endregion

        }

        /// <summary>
        /// Modify the output guard service config to use HTTPS
        /// </summary>
        /// <param name="path">Folder of the service config file</param>
        public void OutputServiceWebConfigModify(string path)
        {
            path += @"KCOutputGuardService.exe.config";
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = path }, ConfigurationUserLevel.None);
            try
            {
                ServiceModelSectionGroup serviceModel = ServiceModelSectionGroup.GetSectionGroup(config);

                #region Modify Behavior Section
                ModifyBehaviorSection(config, serviceModel);
                #endregion

                #region Modify Binding Section
                BindingsSection bindSection = serviceModel.Bindings;

                //wsHttpBinding
                WSHttpBindingElement httpBinding = new WSHttpBindingElement();
                foreach (BindingCollectionElement collection in bindSection.BindingCollections)
                {
                    // The binding is only created or switched when the file already configures at
                    // least one wsHttpBinding.
                    if (collection.BindingName == "wsHttpBinding" && bindSection.WSHttpBinding.ConfiguredBindings.Count > 0)
                    {
                        httpBinding.Name = "WSHttpBinding_IWCFOutputGuardService";
                        // A binding of that name already there is switched in place; else the new
                        // one is added.
                        if (bindSection.WSHttpBinding.ContainsKey(httpBinding.Name))
                            httpBinding = bindSection.WSHttpBinding.Bindings[httpBinding.Name];
                        else
                            bindSection.WSHttpBinding.Bindings.Add(httpBinding);
                        httpBinding.Security.Mode = SecurityMode.Transport;
                        httpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
                        httpBinding.Security.Transport.ProxyCredentialType = HttpProxyCredentialType.None;
                        httpBinding.Security.Transport.Realm = "";
                    }
                }
                #endregion

                #region Modify Service Section
                ServicesSection section = serviceModel.Services;
                int servicesCount = section.Services.Count;
                for (int i = 0; i < servicesCount; i++)
                {
                    for (int j = 0, endpointCount = section.Services[i].Endpoints.Count; j < endpointCount; j++)
                    {
                        ServiceEndpointElement endpoint = section.Services[i].Endpoints[j];
                        string uri = endpoint.Address.ToString();
                        if (endpoint.Binding == "wsHttpBinding")
                        {
                            // If the branch above never ran, wsHttpBinding endpoints get the name
                            // of a new element that was never added to the bindings.
                            endpoint.BindingConfiguration = httpBinding.Name;
                        }
                        // Endpoints whose address is exactly "mex" are removed. Stepping j and
                        // endpointCount back keeps the next endpoint from being skipped. For
                        // example, with [svc, mex, x], removing at j=1 resets j to 0; the loop
                        // then moves it to 1, x is visited and the count is now 2.
                        if (uri == "mex")
                        {
                            section.Services[i].Endpoints.Remove(endpoint);// 无法显示服务的原数据
                            j--;
                            endpointCount--;
                        }
                    }
                }

                for (int i = 0; i < servicesCount; i++)
                {
                    BaseAddressElementCollection baseAddresses = section.Services[i].Host.BaseAddresses;
                    string uriStr = "";
                    int j = 0;

                    foreach (BaseAddressElement baseAddress in baseAddresses)
                    {
                        uriStr = baseAddress.BaseAddress.ToString();
                        uriStr = Regex.Replace(uriStr, @"http://localhost:[0-9]+/", "https://localhost:443/");
                        section.Services[i].Host.BaseAddresses[j].BaseAddress = uriStr;
                        j++;
                    }
                }
                #endregion

                // Client endpoints here only lose a localhost DNS identity. Their addresses are
                // not rewritten, unlike in ModifyClientSection.
                foreach (ChannelEndpointElement endpoint in serviceModel.Client.Endpoints)
                {

                    if (endpoint.Identity.Dns.Value == "localhost")
                    {
                        endpoint.Identity.Dns.Value = "";
                    }
                }
            }
            catch (Exception e)
            {

                Trace.WriteLine(e.Message);
                Console.Out.WriteLine(e.Message);
                Console.Out.WriteLine(e.StackTrace);
            }

            config.Save();
        }
    }
}
