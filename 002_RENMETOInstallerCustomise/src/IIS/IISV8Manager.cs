/*
 * Adds WebDAV handling to the metabase operations inherited from IISV6Manager. Each WebDAV method
 * opens a Microsoft.Web.Administration ServerManager, changes one section or location in the
 * application host configuration, and commits. The site name these methods need comes from the
 * metabase: GetFriendlySiteName turns a metabase site path into the site's ServerComment. That
 * name, alone or joined with a virtual directory as name/vdir, is the location path the sections
 * are read at. Failures in these steps are traced and written to the console, not passed on.
 * IsWebDAVInstalled instead scans the W3SVC extension list in the metabase.
 */
using System;
using System.DirectoryServices;
using Microsoft.Web.Administration;
using RENMETO.Installer.Customise.IIS.Interface;

namespace RENMETO.Installer.Customise.IIS
{


    public class IISV8Manager : IISV6Manager, IIISManager
    {



        /// <summary>
        /// Construction goes through the inherited internal constructor, which stores the version.
        /// </summary>
        internal IISV8Manager(IISVersion version)
            : base(version)
        {
        }

        #region WebDav misc functions

        public void EnableWebDAV(string site)
        {
            // The WebDAV section is addressed by the site's display name (ServerComment), not by
            // its metabase path. An empty result from GetFriendlySiteName would make the section
            // resolve at server level instead of for one site, so nothing is changed then.
            string friendlySiteName = this.GetFriendlySiteName(site);
            if (friendlySiteName.Length == 0)
            {
                return;
            }

            try
            {
                using (ServerManager iisManager = new ServerManager())
                {
                    Configuration config = iisManager.GetApplicationHostConfiguration();

                    // The section is read at the location given by the site's display name, so the
                    // enabled flag is written for that site.
                    ConfigurationSection webDavAuthoringSection = config.GetSection("system.webServer/webdav/authoring", friendlySiteName);

                    //Enables WebDAV authoring on the site we specified
                    webDavAuthoringSection.Attributes["enabled"].Value = true;

                    //Commits the Microsoft.Web.Administration changes
                    iisManager.CommitChanges();
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
                Console.Out.WriteLine(e.Message);
                Console.Out.WriteLine(e.StackTrace);
            }
        }


        /// <summary>
        /// Adds one WebDAV authoring rule at the location siteName/vdir that grants all users Read,
        /// Write and Source access to every path.
        /// </summary>
        public void GainWebDAVAnynomsAccess(string site, string vdir)
        {
            string friendlySiteName = this.GetFriendlySiteName(site);

            try
            {
                using (ServerManager iisManager = new ServerManager())
                {
                    Configuration config = iisManager.GetApplicationHostConfiguration();

                    //Gets the Authoring Rules Section
                    ConfigurationSection webDavAuthoringRulesSection = config.GetSection("system.webServer/webdav/authoringRules", friendlySiteName + "/" + vdir);

                    //Gets the Authoring Rules collection
                    ConfigurationElementCollection authoringRulesCollection = webDavAuthoringRulesSection.GetCollection();

                    //Create a new Authoring Rule to be added
                    ConfigurationElement authoringRuleElement = authoringRulesCollection.CreateElement("add");

                    //everyone
                    authoringRuleElement.SetAttributeValue("users", "*");

                    //all files
                    authoringRuleElement.SetAttributeValue("path", "*");

                    // The access value is the flag list Read, Write, Source, written as one
                    // comma-separated string.
                    authoringRuleElement.SetAttributeValue("access", "Read, Write, Source");

                    //Add the new Authoring Rule
                    authoringRulesCollection.Add(authoringRuleElement);

                    //Commits the Microsoft.Web.Administration changes
                    iisManager.CommitChanges();

                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
                Console.Out.WriteLine(e.Message);
                Console.Out.WriteLine(e.StackTrace);
            }
        }


        /// <summary>
        /// Undoes GainWebDAVAnynomsAccess by deleting the whole location siteName/vdir from the
        /// application host configuration, so any other settings stored at that location go with
        /// the rule.
        /// </summary>
        public void RemoveWebDAVAnynomsAccess(string site, string vdir)
        {
            string friendlySiteName = this.GetFriendlySiteName(site);

            try
            {
                using (ServerManager iisManager = new ServerManager())
                {
                    Configuration config = iisManager.GetApplicationHostConfiguration();
                    config.RemoveLocationPath(friendlySiteName + "/" + vdir);

                    //Commits the Microsoft.Web.Administration changes
                    iisManager.CommitChanges();
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
                Console.Out.WriteLine(e.Message);
                Console.Out.WriteLine(e.StackTrace);
            }
        }


        /// <summary>
        /// Checks the local server, passing null as the server name.
        /// </summary>
        public Boolean IsWebDAVInstalled()
        {
            return IsWebDAVInstalled(null);
        }
        /// <summary>
        /// True when any entry in the W3SVC WebSvcExtRestrictionList names WEBDAV.DLL. The text is
        /// upper-cased first, so webdav.dll or WebDav.dll match too. A missing list or a read
        /// failure gives false.
        /// </summary>
        public Boolean IsWebDAVInstalled(string server)
        {
            string metaBaseRootPath = IISManagerBase.CreateMetaPath(server, IISManagerBase.w3svcMetabasePath);
            try
            {
                using (DirectoryEntry w3svc = new DirectoryEntry(metaBaseRootPath))
                {

                    foreach (Object setting in w3svc.Properties["WebSvcExtRestrictionList"])
                    {
                        if (setting.ToString().ToUpper().IndexOf("WEBDAV.DLL") != -1)
                        {
                            return true;
                        }
                    }
                }

            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
                Console.Out.WriteLine(e.Message);
                Console.Out.WriteLine(e.StackTrace);
            }

            return false;
        }


        /// <summary>
        /// Strips a trailing /Root, five characters, so W3SVC/1/Root becomes W3SVC/1. It then
        /// returns the first ServerComment value of that site node; an empty string means the name
        /// could not be read.
        /// </summary>
        public string GetFriendlySiteName(string site)
        {
            if (site.EndsWith("/Root")) site = site.Substring(0, site.Length - 5);

            try
            {
                using (DirectoryEntry siteEntry = new DirectoryEntry(IISManagerBase.CreateMetaPath(null, site)))
                {
                    return siteEntry.Properties["ServerComment"][0].ToString();
                }
            }
            catch (Exception e)
            {

                System.Diagnostics.Trace.WriteLine(e.Message);
                Console.Out.WriteLine(e.Message);
                Console.Out.WriteLine(e.StackTrace);
            }
            return "";
        }

        #endregion
    }
}
