/*
 * Drives IIS through its WMI provider in the root\MicrosoftIISv2 namespace of a local or remote
 * server. It creates and deletes web sites, server bindings, virtual directories and application
 * pools, starts and stops sites, and sets properties on WMI objects. Connect must succeed first,
 * because every WMI operation builds its objects on the scope that Connect stores until the next
 * Connect. The WMI operations trace any exception and return null or false instead of throwing.
 * CreateServerBinding returns objects that can go into the binding array CreateWebSite takes, and
 * GetInstance with ApplyPropertyList sets properties on an existing object.
 */
using System;
using System.Collections;
using System.Management;

namespace RENMETO.Installer.Customise.IIS
{
	public class WmiIIS
	{
		/// <summary>
		/// The target, options and scope are all set by Connect; IsConnected treats any of them
		/// being null as not connected.
		/// </summary>
		private string _target = null;

		private ManagementScope _scope = null;

		private ConnectionOptions _connection = null;

		public WmiIIS()
		{
		}

		/// <summary>
		/// False before any Connect call; after that, it reports what the stored scope says.
		/// </summary>
		public bool IsConnected()
		{
			if (_target == null || _connection == null || _scope == null)
				return false;

			return _scope.IsConnected;
		}

		public bool Connect()
		{
			return Connect("localhost", null, null);
		}

		/// <summary>
		/// Credentials are only set when given, so with null or empty values the defaults of
		/// ConnectionOptions apply. For the target web01, the scope path is
		/// \\web01\root\MicrosoftIISv2.
		/// </summary>
		public bool Connect
		(
			string targetServer, 
			string userName,
			string password
		) 
		{
			if ( String.IsNullOrEmpty( targetServer ) )
				return false;

			try 
			{
				// The fields are assigned before the connection is tried, so a failed Connect can
				// leave them pointing at the new target.
				_target = targetServer;

				_connection = new ConnectionOptions();
				
				if (!String.IsNullOrEmpty(userName))
					_connection.Username = userName;

				if (!String.IsNullOrEmpty(password))
					_connection.Password = password;
				
				_scope = new ManagementScope(@"\\" + targetServer + @"\root\MicrosoftIISv2", _connection);
				
				_scope.Connect();

				System.Diagnostics.Trace.WriteLine("Connected To... " + targetServer);
			} 
			catch (Exception e) 
			{
				System.Diagnostics.Trace.WriteLine(e.Message);
				return false;
			}

			return this.IsConnected();
		}


		/// <summary>
		/// Creates and saves a ServerBinding instance from host name, IP and port, all given as
		/// strings. The returned object can be placed in the binding array that CreateWebSite
		/// takes, and null means the creation failed.
		/// </summary>
		public ManagementObject CreateServerBinding
		( 
			string HostName, 
			string IP, 
			string Port 
		)
		{
			try 
			{
				ManagementClass mServerBindings = 
					new ManagementClass( 
						_scope,
						new ManagementPath("ServerBinding"),
						null);

				ManagementObject newServerBinding = mServerBindings.CreateInstance();

				newServerBinding.Properties["Hostname"].Value	= HostName;
				newServerBinding.Properties["IP"].Value			= IP;
				newServerBinding.Properties["Port"].Value		= Port;

				newServerBinding.Put();
				
				return newServerBinding;

			} 
			catch (Exception e) 
			{
				System.Diagnostics.Trace.WriteLine(e.Message);
				return null;
			}
		}

		public string CreateWebSite
		(
			string serverID, 
			string serverComment,
			string defaultVrootPath,
			ManagementBaseObject[] serverBinding
		)
		{
			// A null or empty ID, comment or root path, or a null binding array, returns null
			// before WMI is touched.
			if (serverID == null || serverID.Length == 0) return null;
			if (defaultVrootPath == null || defaultVrootPath.Length == 0) return null;
			if (serverComment == null || serverComment.Length == 0) return null;
			if (serverBinding == null) return null;

			try
			{
				// get the service
				ManagementObject w3SVC =
					new ManagementObject( 
						_scope,
						new ManagementPath("IIsWebService='W3SVC'"),
						null);

				System.Diagnostics.Trace.WriteLine("Connected To..." + w3SVC.Path);

				// delete if existing
				if (IsWebSiteExists(serverID))
				{
					// An existing site with the same ID is stopped and deleted before the new one
					// is created, so the call replaces a site rather than failing.
					System.Diagnostics.Trace.WriteLine("Site Already Exists..." + serverID);
			        this.DeleteWebSite(serverID);
				}

				// set all properties and call method CreateNewSite

				// input variables
				ManagementBaseObject iParms = w3SVC.GetMethodParameters("CreateNewSite");

				iParms["ServerComment"]			= serverComment;
				iParms["ServerBindings"]		= serverBinding;
				iParms["PathOfRootVirtualDir"]	= defaultVrootPath;
				// These four inputs are passed to the W3SVC service's CreateNewSite method, and
				// its ReturnValue is handed back cast to string.
				iParms["ServerId"]				= serverID;

				// invoke the method
				ManagementBaseObject output = w3SVC.InvokeMethod("CreateNewSite", iParms, null);

				// extract the return value
				return (string)output.Properties["ReturnValue"].Value;

			}
			catch (Exception err)
			{
				System.Diagnostics.Trace.WriteLine(err.Message);
				return null;
			}
		}

		/// <summary>
		/// Stops, then deletes, the IIsWebServer keyed W3SVC/serverID, so ID 1 addresses W3SVC/1; a
		/// missing site or any WMI error gives false.
		/// </summary>
		public bool DeleteWebSite(string serverID)
		{
            try
            {
                string wmiPath = "W3SVC/"+serverID;
                ManagementObject site = 
                    new ManagementObject(
                        _scope,
                        new ManagementPath("IIsWebServer='"+wmiPath+"'"),
                        null);
                System.Diagnostics.Trace.WriteLine("Stopping..." + site.Path);
                site.InvokeMethod("Stop", null);
                System.Diagnostics.Trace.WriteLine("Deleting..." + site.Path);
                site.Delete();
                site = null;
                return true;
            }
            catch (Exception ec)
            {
                System.Diagnostics.Trace.WriteLine(ec.Message);
                return false;
            }
		}

        /// <summary>
        /// Invokes Start on the site W3SVC/serverID and returns true once the call comes back
        /// without an exception.
        /// </summary>
        public bool StartWebSite(string serverID)
        {
            try
            {
                string wmiPath = "W3SVC/" + serverID;
                ManagementObject site =
                    new ManagementObject(
                        _scope,
                        new ManagementPath("IIsWebServer='" + wmiPath + "'"),
                        null);
                System.Diagnostics.Trace.WriteLine("Stopping..." + site.Path);
                site.InvokeMethod("Start", null);
                return true;
            }
            catch (Exception ec)
            {
                System.Diagnostics.Trace.WriteLine(ec.Message);
                return false;
            }
        }

        /// <summary>
        /// Same lookup as StartWebSite, invoking Stop instead.
        /// </summary>
        public bool StopWebSite(string serverID)
        {
            try
            {
                string wmiPath = "W3SVC/" + serverID;
                ManagementObject site =
                    new ManagementObject(
                        _scope,
                        new ManagementPath("IIsWebServer='" + wmiPath + "'"),
                        null);
                System.Diagnostics.Trace.WriteLine("Stopping..." + site.Path);
                site.InvokeMethod("Stop", null);
                return true;
            }
            catch (Exception ec)
            {
                System.Diagnostics.Trace.WriteLine(ec.Message);
                return false;
            }
        }


		


		/// <summary>
		/// Creates an IIsWebVirtualDirSetting named wmiPath. Type folder, in any letter case,
		/// points it at the physical location; type redirect stores REDIRECT as its path and
		/// location as the redirect target. Any other type creates nothing and returns null, as
		/// does a null type, whose ToLower throws inside the try.
		/// </summary>
		public ManagementObject CreateVirtualDir
		(
			string type, string wmiPath, string location
		)
		{
            try
            {
                ManagementClass mObject =
                    new ManagementClass(
                        _scope,
                        new ManagementPath("IIsWebVirtualDirSetting"),
                        null);
                ManagementObject nObject = mObject.CreateInstance();
                type = type.ToLower();
                if (type == "folder")
                {
                    nObject.Properties["Name"].Value = wmiPath;
                    nObject.Properties["Path"].Value = location;
                    nObject.Put();
                }
                else
                    if (type == "redirect")
                    {
                        nObject.Properties["Name"].Value = wmiPath;
                        nObject.Properties["Path"].Value = "REDIRECT";
                        nObject.Properties["HttpRedirect"].Value = location;
                        nObject.Put();
                    }
                    else
                        nObject = null;
                if (nObject != null) System.Diagnostics.Trace.WriteLine("CREATED VDIR " + nObject["Name"]);

                return nObject;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
                return null;
            }
        }

		/// <summary>
		/// Deletes the virtual directory at wmiPath under the site W3SVC/serverID, such as "Root/Docs".
		/// </summary>
		public bool DeleteVirtualDir(
			string serverID, 
			string wmiPath)
		{
			try
			{
				// The key joins the service, the site ID and wmiPath: ID 1 with wmiPath Root/Docs
				// gives IIsWebVirtualDir='W3SVC/1/Root/Docs'.
				ManagementObject vdir =
					new ManagementObject(
						_scope,
						new ManagementPath("IIsWebVirtualDir='W3SVC/" + serverID + "/" + wmiPath + "'"),
						null);
				System.Diagnostics.Trace.WriteLine("Deleting..." + vdir.Path);
				vdir.Delete();
				return true;
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.WriteLine(e.Message);
				return false;
			}
		}


        public ManagementObject CreateAppPool(
            string name
            )
        {
            try
            {
                ManagementClass mObject =
                    new ManagementClass(
                        _scope,
                        new ManagementPath("IIsApplicationPoolSetting"),
                        null);
                ManagementObject nObject = mObject.CreateInstance();
                // Pools are named under W3SVC/AppPools, so the name Pool1 gives
                // W3SVC/AppPools/Pool1; a failed save returns null.
                nObject.Properties["Name"].Value = "W3SVC/AppPools/" + name;
                nObject.Put();
                System.Diagnostics.Trace.WriteLine("CREATED APP POOL: " + nObject["Name"]);

                return nObject;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
                return null;
            }
        }

		/// <summary>
		/// Copies each Hashtable entry onto the object's property of that name and saves once, with
		/// a single Put at the end. Keys must be strings and known property names: any other key
		/// throws before Put, so false comes back and none of the values is saved.
		/// </summary>
		public bool ApplyPropertyList(
			ManagementObject managementObject,
			Hashtable tableProperty)
		{
			try
			{
				System.Diagnostics.Trace.WriteLine("Setting Properties On..." + managementObject.Path);
				
				foreach (string key in tableProperty.Keys)
				{
					System.Console.WriteLine("Setting...{0}={1}", key, tableProperty[key]);
					managementObject.Properties[key].Value = tableProperty[key];
				}
				
				managementObject.Put();
				
				return true;
			}
			catch(Exception e)
			{
				System.Diagnostics.Trace.WriteLine(e.Message);
				return false;
			}
		}


		/// <summary>
		/// Returns the object at a full WMI path, such as IIsWebServer='W3SVC/1', bound to the
		/// stored scope.
		/// </summary>
		public ManagementObject GetInstance( 
			string wmiPath )
		{
			try
			{
				return new ManagementObject( 
					_scope,
					new ManagementPath(wmiPath),
					new ObjectGetOptions() );
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.WriteLine(e.Message);
				return null;
			}
		}
        /// <summary>
        /// Lists every IIsWebServer and compares each Name with W3SVC/serverID by exact,
        /// case-sensitive string equality; a query failure is reported as false, the same as a
        /// missing site.
        /// </summary>
        public bool IsWebSiteExists(string serverID)
        {
            try
            {
                string wmiPath = "W3SVC/" + serverID;
                ObjectQuery query =
                    new ObjectQuery(
                        "SELECT * FROM IIsWebServer");
                using (ManagementObjectSearcher mgmtObjSearcher =
                    new ManagementObjectSearcher(_scope, query))
                using (ManagementObjectCollection objCol = mgmtObjSearcher.Get())
                {
                    foreach (ManagementObject mgmtObject in objCol)
                        if ((string)mgmtObject.Properties["Name"].Value == wmiPath)
                            return true;
                    return false;
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
                return false;
            }
        }

    }
}
