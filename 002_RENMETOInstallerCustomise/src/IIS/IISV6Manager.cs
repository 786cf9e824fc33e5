/*
 * Reads and changes IIS sites, virtual directories and application pools through the ADSI
 * metabase, using DirectoryEntry objects opened at paths that IISManagerBase.CreateMetaPath
 * builds. Each method opens its own entries for the call, sets properties and commits them with
 * CommitChanges; nothing is cached between calls. Most methods trace any exception and return
 * quietly, giving an empty string, Unknown or false where a value is due, so a failed step does
 * not stop the caller. Enable32BitAppOnWin64 and EnableVirtualDirectoryAnonymousAuthentication let
 * exceptions reach the caller. AddVirtualDirectory creates a directory with write access off, and
 * the Enable methods adjust it afterwards.
 */
using System;
using System.DirectoryServices;
using System.Reflection;
using System.Runtime.InteropServices;
using RENMETO.Installer.Customise.IIS.Interface;

namespace RENMETO.Installer.Customise.IIS
{
    /// <summary>
    /// Also serves as the base of IISV8Manager, which adds WebDAV handling on top of these metabase
    /// operations.
    /// </summary>
    public class IISV6Manager : IISManagerBase, IIISManager
    {

        #region IIsSystemInfo

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/aa387181(VS.85).aspx
        /// </summary>
        public String IISVersion
        {
            // Reads the two version numbers late-bound, by reflection on the entry's NativeObject,
            // and joins them with a dot, so major 6 and minor 0 give "6.0". Any exception is
            // written out, and the result falls back to "Unknown".
            get
            {
                string metaBaseRootPath = IISManagerBase.CreateMetaPath("localhost", "w3svc/info");

                try
                {

                    using (DirectoryEntry deObj = new DirectoryEntry(metaBaseRootPath))
                    {
                        object objMB = deObj.NativeObject;
                        Type aType = objMB.GetType();

                        string result = aType.InvokeMember("MajorIISVersionNumber", BindingFlags.GetProperty, null, objMB, null).ToString();
                        result += ".";
                        result += aType.InvokeMember("MinorIISVersionNumber", BindingFlags.GetProperty, null, objMB, null).ToString();

                        return result;
                    }
                }
                catch (System.Reflection.TargetInvocationException e1)
                {
                    System.Diagnostics.Trace.WriteLine(e1.Message);
                    Console.Out.WriteLine(e1.Message);
                    Console.Out.WriteLine(e1.InnerException.Message);
                    Console.Out.WriteLine(e1.StackTrace);
                }
                catch (System.IO.FileNotFoundException e)
                {
                    System.Diagnostics.Trace.WriteLine(e.Message);
                    System.Diagnostics.Trace.WriteLine(e.FileName);
                    System.Diagnostics.Trace.WriteLine(e.InnerException?.Message);
                    System.Diagnostics.Trace.WriteLine(e.StackTrace);
                }  
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(e.Message);
                    System.Diagnostics.Trace.WriteLine(e.InnerException?.Message);
                    System.Diagnostics.Trace.WriteLine(e.StackTrace);
                }

                return "Unknown";
            }
        }


        #endregion

        #region IIsWebInfo

        
        /// <summary>
        /// Returns the first value of the property prop on the metabase node at the site path, as
        /// text. An empty string comes back when the node or property can't be read, so an empty
        /// result stands both for an empty value and for a failed read.
        /// </summary>
        public string GetProperty( string site, string prop )
        {
            string metaBaseRootPath = IISManagerBase.CreateMetaPath(null, site);
            string result = "";

            try
            {
                using (DirectoryEntry app = new DirectoryEntry(metaBaseRootPath))
                {
                    result = app.Properties[prop][0].ToString();
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
                Console.Out.WriteLine(e.Message);
                Console.Out.WriteLine(e.StackTrace);
            }
            return result;
        }

        /// <summary>
        /// Enables the web service extension of that name on the W3SVC node.
        /// </summary>
        public void EnableWebExtension(string name)
        {
            string metaBaseRootPath = IISManagerBase.CreateMetaPath(null, IISManagerBase.w3svcMetabasePath);

            try
            {
                using (DirectoryEntry w3svc = new DirectoryEntry(metaBaseRootPath))
                {
                    // Calls the ADSI method EnableWebServiceExtension on the W3SVC node with the
                    // extension name; any failure is only traced and written to the console.
                    w3svc.Invoke("EnableWebServiceExtension", name);
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
                Console.Out.WriteLine(e.Message);
                Console.Out.WriteLine(e.StackTrace);
            }
        }

        #endregion





        //--------------------------------------------------------------------
        // SETTING AND GENERAL WEBSITE RELATED FUNCTIONS
        //--------------------------------------------------------------------

        internal IISV6Manager(IISVersion version)
            : base()
        {
            // The version is only stored here; the internal constructor means instances are made
            // from inside this assembly.
            this.version = version;
        }
        #region IIsWebVirtualDir



        


        /// <summary>
        /// Returns the ADSI object behind the site's Root node, whose path is the site path plus
        /// /Root.
        /// </summary>
        private object GetVDirRootObject(string server, string site )
        {
            string metaBaseVdirRootPath = IISManagerBase.CreateMetaPath(server, site);

            using(DirectoryEntry root = new DirectoryEntry(metaBaseVdirRootPath + "/Root"))
                return root.NativeObject;
        }



        /// <summary>
        /// Turns on AccessWrite for Root/vdirName under the site, the access that
        /// AddVirtualDirectory leaves off.
        /// </summary>
        public void EnableVirtualDirectoryWrite(string site, string vdirName, string path)
        {
            string metaBaseVdirPath = IISManagerBase.CreateMetaPath(null, site + "/Root/" + vdirName);

            try
            {
                using (DirectoryEntry srce = new DirectoryEntry(metaBaseVdirPath))
                {
                    srce.Properties["AccessWrite"][0] = true;
                    srce.CommitChanges();
                }

            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
                System.Diagnostics.Trace.WriteLine(e.InnerException?.Message);
                System.Diagnostics.Trace.WriteLine(e.StackTrace);
            }
        }



        /// <summary>
        /// Sets the application's friendly name to the virtual directory's own name;
        /// RemoveApplication later finds applications by this AppFriendlyName value.
        /// </summary>
        public void ChangeVirtualDirecotryAppName(string site, string vdirName)
        {
            string metaBaseVdirPath = IISManagerBase.CreateMetaPath(null, site + "/Root/" + vdirName);

            try
            {
                using (DirectoryEntry srce = new DirectoryEntry(metaBaseVdirPath))
                {
                    srce.Properties["AppFriendlyName"][0] = vdirName;
                    srce.CommitChanges();
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
                System.Diagnostics.Trace.WriteLine(e.InnerException?.Message);
                System.Diagnostics.Trace.WriteLine(e.StackTrace);

            }

        }

        /// <summary>
        /// Adds an IIsWebVirtualDir called vdir under the site's Root node, pointing at the
        /// physical path. If a child of that name is already there, nothing is changed and no
        /// properties are updated. The application's friendly name is app, or vdir when app is
        /// null.
        /// </summary>
        public void AddVirtualDirectory(string site, string vdir, string path, string app)
        {
            string metaBaseVdirRootPath = IISManagerBase.CreateMetaPath(null, site + "/Root");

            try
            {
                // The name check is exact and covers only the direct children of Root; this first
                // entry is disposed before the second one is opened for the add.
                using (DirectoryEntry website = new DirectoryEntry(metaBaseVdirRootPath))
                    foreach (DirectoryEntry item in website.Children)
                        if (item.Name == vdir)
                            return;

                using (DirectoryEntry vdirRoot = new DirectoryEntry(metaBaseVdirRootPath))
                {
                    DirectoryEntry newVdir = vdirRoot.Children.Add(vdir, "IIsWebVirtualDir");
                    newVdir.Properties["Path"][0] = path;
                    newVdir.Properties["AccessRead"][0] = true;
                    newVdir.Properties["EnableDirBrowsing"][0] = false;
                    newVdir.Properties["AccessScript"][0] = true;
                    newVdir.Properties["AppFriendlyName"][0] = (app == null) ? vdir : app;
                    // AppRoot is the new entry's path with the root path cut off the front: when
                    // the root path is P and the new entry's path is P/Docs, AppRoot becomes
                    // /Docs.
                    newVdir.Properties["AppRoot"][0] = newVdir.Path.Substring(metaBaseVdirRootPath.Length);
                    newVdir.Properties["AppIsolated"][0] = 0;
                    newVdir.Properties["FrontPageWeb"][0] = 0;
                    newVdir.Properties["AccessNoPhysicalDir"][0] = false;
                    // Write access is left off here, so scripts can't be uploaded and run; the
                    // callers that need it turn it on with EnableVirtualDirectoryWrite.
                    newVdir.Properties["AccessWrite"][0] = false;
                    // The access flags are written here as one number, 545.
                    newVdir.Properties["AccessPermissions"][0] = 545;

                    // AuthFlags gets the value 5 here, the same value that
                    // EnableVirtualDirectoryWindowsAuthentication writes, so calling that method
                    // on a directory made here leaves the flags as they are.
                    newVdir.Properties["AuthFlags"][0] = 5;

                    // The new entry and all its properties are written by this single commit.
                    newVdir.CommitChanges();

                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
                System.Diagnostics.Trace.WriteLine(e.InnerException?.Message);
                System.Diagnostics.Trace.WriteLine(e.StackTrace);
            }

        }

        /// <summary>
        /// Removes every direct child of Root named vdir, whole subtree included. For each one, the
        /// application at the child's path plus /app is stopped first, and the delete goes ahead
        /// whatever that stop returns.
        /// </summary>
        public void RemoveVirtualDirectory(string site, string vdir, string app)
        {
            string metaBaseVdirRootPath = IISManagerBase.CreateMetaPath(null, site + "/Root");

            try
            {
                foreach (DirectoryEntry item in new DirectoryEntry(metaBaseVdirRootPath).Children)
                    if (item.Name == vdir)
                    {
                        IISManagerBase.StopApplication(item.Path + "/" + app);
                        item.DeleteTree();
                    }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
                System.Diagnostics.Trace.WriteLine(e.InnerException?.Message);
                System.Diagnostics.Trace.WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// Searches the direct children of the site node, not of Root, for the first child whose
        /// AppFriendlyName equals app, compared exactly and with case.
        /// </summary>
        public void RemoveApplication(string site, string app)
        {
            string metaBaseRootPath = IISManagerBase.CreateMetaPath(null, site);

            try
            {
                foreach (DirectoryEntry item in new DirectoryEntry(metaBaseRootPath).Children)
                {
                    // A child with no AppFriendlyName value gives "" and the search goes on.
                    string name = Convert.ToString(item.Properties["AppFriendlyName"].Value);
                    // Because && short-circuits, StopApplication runs only for a child whose name
                    // matches; a child whose application does not stop is left in place, and the
                    // search moves on.
                    if (name == app && IISManagerBase.StopApplication(item.Path))
                    {
                        // The path to delete is rebuilt from the part of item.Path before its last
                        // slash plus the child's Name: a path ending W3SVC/1/Docs with the Name
                        // Docs gives a path ending W3SVC/1/Docs again.
                        DirectoryEntry toRemove = new DirectoryEntry(item.Path.Substring(0, item.Path.LastIndexOf("/")) + "/" + item.Name);
                        toRemove.DeleteTree();
                        // At most one application is removed per call.
                        break;
                    }
                }

            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
                System.Diagnostics.Trace.WriteLine(e.InnerException?.Message);
                System.Diagnostics.Trace.WriteLine(e.StackTrace);
            }

        }

        #endregion

        /// <summary>
        /// True only when a direct child of the site's Root node has exactly the name vdir. Nested
        /// names like A/B are not matched, because only one level is listed, and a failed lookup
        /// also gives false.
        /// </summary>
        public bool IsVirtualDirectoryExist(string site, string vdir)
        {
            bool result = false;
            try
            {
                string metaBaseVdirRootPath = IISManagerBase.CreateMetaPath(null, site + "/Root");
                int siteLen = metaBaseVdirRootPath.Length;

                using (DirectoryEntry root = new DirectoryEntry(metaBaseVdirRootPath))
                {
                    foreach (DirectoryEntry item in root.Children)
                    {
                        // Takes the part of the child's path after the root path and its
                        // separator: with root path P and child path P/Docs, this gives Docs.
                        string path = item.Path.Substring(siteLen + 1);
                        if (path == vdir)
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
                System.Diagnostics.Trace.WriteLine(e.InnerException?.Message);
                System.Diagnostics.Trace.WriteLine(e.StackTrace);
            }
            return result;
        }


        public void EnableVirtualDirectoryWindowsAuthentication(string site, string vdir)
        {
            try
            {
                string metaBaseVdirPath = IISManagerBase.CreateMetaPath(null, site + "/Root/" + vdir);

                using (DirectoryEntry vdirEntry = new DirectoryEntry(metaBaseVdirPath))
                {
                    vdirEntry.Properties["AuthFlags"][0] = 5;
                    vdirEntry.CommitChanges();
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
                System.Diagnostics.Trace.WriteLine(e.InnerException?.Message);
                System.Diagnostics.Trace.WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// Sets Enable32bitAppOnWin64 on the named pool under W3SVC/AppPools. There is no try
        /// block, so a missing pool or a failed commit reaches the caller as an exception.
        /// </summary>
        public void Enable32BitAppOnWin64(string appPoolName)
        {
            string metaBaseAppPoolMasterPath = CreateMetaPath(null, "W3SVC/AppPools/" + appPoolName);

            using (DirectoryEntry appPoolEntry = new DirectoryEntry(metaBaseAppPoolMasterPath))
            {
                appPoolEntry.Properties["Enable32bitAppOnWin64"][0] = true;
                appPoolEntry.CommitChanges();
            }

        }

        public void EnableVirtualDirectoryAnonymousAuthentication(string site, string vdir)
        {
            string metaBaseVdirPath = IISManagerBase.CreateMetaPath(null, site + "/Root/" + vdir);

            using (DirectoryEntry directoryEntry = new DirectoryEntry(metaBaseVdirPath)){
                // Assigning Value, rather than the first index, replaces all AuthFlags values with
                // the Anonymous flag alone, so flags set before, for example by
                // EnableVirtualDirectoryWindowsAuthentication, are dropped; failures are not
                // caught.
                directoryEntry.Properties["AuthFlags"].Value = (int) AuthenticationFlags.Anonymous;
                directoryEntry.CommitChanges();
            }
        }
    }
}
