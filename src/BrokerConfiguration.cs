/*
 * Holds the broker's runtime settings, read from the stored service configuration entry and
 * exposed through a lazily created shared instance. The constructor loads the entry and turns its
 * parameters into addresses, a module list, limits and flags; several methods then change those
 * values in memory only. RegisterConfigurationDefinition creates or updates the stored entry with
 * its parameter definitions. RegisterInstalledModule and UnregisterInstalledModule reload the
 * entry and write an edited module list back to storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BxServiceLib.Configuration;
using System.Diagnostics;


namespace BxServiceBroker
{
	public class BrokerConfiguration
	{
		/// <summary>
		/// Created on first access. The constructor throws when the stored entry is missing; in
		/// that case no instance is kept, and the next access tries again.
		/// </summary>
		public static BrokerConfiguration Me
		{
			get
			{
				if ( theInstance == null )
					theInstance = new BrokerConfiguration();

				return theInstance;
			}
		}

		public const string BXSERVICEID = "BXServiceBroker";
		public const string BXSERVICE_WINDOWSSERVICENAME = "BXServiceBroker";
		public const string WMSIMPLEMENTATIONFILE = "Fensanix.Sbo.Logex.Shared.Implementation.dll";

		private static BrokerConfiguration theInstance = null;

		/// <summary>
		/// Parameter names in the service entry, shared by the reading code in the constructor and
		/// by the definitions written in RegisterConfigurationDefinition.
		/// </summary>
		public const string CONFENTRY_PORT = "PORT";
		public const string CONFENTRY_SSLPORT = "SSLPORT";
		private const string CONFENTRY_MODULES = "MODULES";
		private const string CONFENTRY_KILLTIME = "KILLTIME";
		private const string CONFENTRY_KILLLONGTIME = "KILLLONGTIME";
		private const string CONFENTRY_KILLMEMORY = "KILLMEMORY";

		private const string CONFENTRY_DEBUGWRITELINELOG = "DEBUGWRITELINELOG";
		private const string CONFENTRY_DISCOVERY = "DISCOVERY";
		private const string CONFENTRY_SSLENABLE = "SSLENABLE";
		public const string CONFENTRY_EXITIFANYMODULELOADINGFAILS = "EXITIFANYMODULELOADINGFAILS";
		private const string CONFENTRY_LOGCOMMDATA = "LOGCOMMDATA";

		private const string CONFENTRY_CONCURRENTTASKS = "CONCURRENTTASKS";
		private const string CONFENTRY_INSTALLATION_NUMBER = "CONFENTRYINSTALLATIONNUMBER";
		private const string CONFENTRY_SYSTEM_NUMBER = "CONFENTRYSYSTEMNUMBER";
		public const string CONFENTRY_WMS_INSTALLATION_LOCATION = "CONFENTRYWMSINSTALLATIONLOCATION";

		public int KillTimeSeconds
		{
			get;
			private set;
		}

		public int KillLongTimeSeconds
		{
			get;
			private set;
		}

		public int KillMemoryMegabytes
		{
			get;
			private set;
		}
		

		public Uri BaseAddress
		{
			get;
			private set;
		}

		public Uri BaseAddressSSL
		{
			get;
			private set;
		}

		public List<string> ModuleList
		{
			get;
			private set;
		}

		public BxServiceConfigurationManager ServiceConfiguration
		{
			get;
			private set;
		}

		public ServiceEntry ServiceEntry
		{
			get;
			private set;
		}

		public bool DebugWritelineLogging
		{
			get;
			private set;
		}

		public bool DiscoveryService
		{
			get;
			private set;
		}

		public bool SSLEnable
		{
			get;
			private set;
		}

		public bool LogCommunicationDataDetails
		{
			get;
			private set;
		}


		/// <summary>
		/// Unlike the other settings, this one has a public setter, so callers can change it after
		/// loading.
		/// </summary>
		public bool ExitIfAnyModuleLoadingFails
		{
			get;
			set;
		}

		public int ConcurrentTasks
		{
			get;
			private set;
		}

		public string InstallationNumber
		{
			get;
			private set;
		}

		public string SystemNumber
		{
			get;
			private set;
		}

		public string WMSInstallationLocation
		{
			get;
			private set;
		}

		/// <summary>
		/// Each call builds a new configuration manager and replaces both ServiceConfiguration and
		/// ServiceEntry, so any earlier in-memory changes to them are dropped.
		/// </summary>
		protected void LoadConf()
		{
			this.ServiceConfiguration = new BxServiceConfigurationManager();
			this.ServiceConfiguration.Load();
			ServiceEntry entry = this.ServiceConfiguration.GetConfigurationForService( BrokerConfiguration.BXSERVICEID );
			if (entry == null )
				throw new Exception( "Cannot load service configuration" );

			this.ServiceEntry = entry;
		}

		/// <summary>
		/// Any casing of "true" gives true. Any other stored value, such as "yes" or "1", gives
		/// false rather than the default; the default applies only when the parameter is absent.
		/// </summary>
		protected bool GetParameterBool( string name, bool defaultValue )
		{
			if ( this.ServiceEntry.GetParameter( name ) != null )
				return this.ServiceEntry.GetParameter( name ).ToLower() == "true";

			return defaultValue;
		}

		public BrokerConfiguration()
		{
			LoadConf();

			this.BaseAddress = new Uri( "http://localhost:" + ServiceEntry.GetParameterInt( CONFENTRY_PORT, 50231 ).ToString() );
			this.BaseAddressSSL = new Uri( "https://localhost:" + ServiceEntry.GetParameterInt( CONFENTRY_SSLPORT, 50232 ).ToString() );

			// Entries are neither trimmed nor filtered: "a.dll, b.dll" gives "a.dll" and " b.dll",
			// and an empty value gives one empty entry, before the admin module is appended.
			this.ModuleList = new List<string>( ServiceEntry.GetParameter( CONFENTRY_MODULES ).Split( ',' ) );
			//Admin webapi always should be loaded
			this.ModuleList.Add( "BxServiceBroker.Admin.WebAPI.dll" );

			this.KillTimeSeconds = ServiceEntry.GetParameterInt( BrokerConfiguration.CONFENTRY_KILLTIME, 30 );
			this.KillLongTimeSeconds = ServiceEntry.GetParameterInt( BrokerConfiguration.CONFENTRY_KILLLONGTIME, 300 );
			this.KillMemoryMegabytes = ServiceEntry.GetParameterInt( BrokerConfiguration.CONFENTRY_KILLMEMORY, 1000 );

			this.DebugWritelineLogging = GetParameterBool( CONFENTRY_DEBUGWRITELINELOG, false );
			this.DiscoveryService = GetParameterBool( CONFENTRY_DISCOVERY, true );
			this.SSLEnable = GetParameterBool( CONFENTRY_SSLENABLE, false );
			this.LogCommunicationDataDetails = GetParameterBool( CONFENTRY_LOGCOMMDATA, false );
			this.ExitIfAnyModuleLoadingFails = ServiceEntry.GetParameterBool( CONFENTRY_EXITIFANYMODULELOADINGFAILS, false );
			this.ConcurrentTasks = ServiceEntry.GetParameterInt( CONFENTRY_CONCURRENTTASKS, 0 );
			this.InstallationNumber = ServiceEntry.GetParameter( CONFENTRY_INSTALLATION_NUMBER );
			this.SystemNumber = ServiceEntry.GetParameter( CONFENTRY_SYSTEM_NUMBER );
			this.WMSInstallationLocation = ServiceEntry.GetParameter( CONFENTRY_WMS_INSTALLATION_LOCATION );
		}

		/// <summary>
		/// With an existing entry, this renames the Windows service name if it matches the compared
		/// name and adds any missing installation, system and WMS location parameters, saving after
		/// each change. It then returns, unless the exit-on-failure or communication-log parameter
		/// is absent. In that case, as when no entry exists, a complete new entry is built and
		/// registered.
		/// </summary>
		public static void RegisterConfigurationDefinition()
		{
			BxServiceConfigurationManager conf = BxServiceConfigurationManager.LoadInstance();
			conf.Load();

			ServiceEntry newEntry;

			if ( conf.GetConfigurationForService( BxServiceBroker.BrokerConfiguration.BXSERVICEID ) != null )
			{
				ServiceEntry oldEntry = conf.GetConfigurationForService( BxServiceBroker.BrokerConfiguration.BXSERVICEID );

				if ( oldEntry.WindowsServiceName.ToLower() == "Aldero Service Broker".ToLower() )
				{
					oldEntry.WindowsServiceName = BrokerConfiguration.BXSERVICE_WINDOWSSERVICENAME;
					conf.Save();
				}

				// The installation and system number parameters are added together, keyed only on
				// the installation number being absent; both start with an empty value and
				// default.
				if ( !oldEntry.Parameters.Any( x => x.Name == CONFENTRY_INSTALLATION_NUMBER ) )
				{
					
					oldEntry.Parameters.Add( new ParameterEntry()
					{
						Name = CONFENTRY_INSTALLATION_NUMBER,
						Value = "",
						Default = "",
						ValueType = ConfValueTypes.advString,
						Description = "Installation number"
					} );
					oldEntry.Parameters.Add( new ParameterEntry()
					{
						Name = CONFENTRY_SYSTEM_NUMBER,
						Value = "",
						Default = "",
						ValueType = ConfValueTypes.advString,
						Description = "System number"
					} );
					conf.Save();
				}
				if ( !oldEntry.Parameters.Any( x => x.Name == CONFENTRY_WMS_INSTALLATION_LOCATION ) )
				{
					oldEntry.Parameters.Add( AddWMSLocationConfig() );
					conf.Save();
				}

				bool writeconfigChanges = false;
				if ( oldEntry.Parameters.Find( x => x.Name == CONFENTRY_EXITIFANYMODULELOADINGFAILS ) == null
					|| oldEntry.Parameters.Find( x => x.Name == CONFENTRY_LOGCOMMDATA ) == null )
				{
					writeconfigChanges = true;
				}

                if ( !writeconfigChanges )
					return;
            }

            
            // The port, kill and concurrency values given below equal the fallbacks the
            // constructor passes when reading those parameters.
            newEntry = new ServiceEntry( BrokerConfiguration.BXSERVICEID );
            newEntry.Name = "BxServiceBroker";
            newEntry.Type = "winservice";
            newEntry.WindowsServiceName = BrokerConfiguration.BXSERVICE_WINDOWSSERVICENAME;
            newEntry.LogFilename = @"[COMMONAPPLICATIONDATA]\Boyum IT\Service Broker\BxServiceBroker-[WILDCARD].log";


            newEntry.DefineParameter( CONFENTRY_PORT, "Port to listen on", ConfValueTypes.advInt, "50231" );
            newEntry.DefineParameter( CONFENTRY_SSLPORT, "SSL Port to listen on", ConfValueTypes.advInt, "50232" );
            newEntry.DefineParameter( CONFENTRY_MODULES, "Modules to load (comma separated list)", ConfValueTypes.advString, "" );
            newEntry.DefineParameter( CONFENTRY_KILLTIME, "Kill time (seconds)", ConfValueTypes.advInt, "30" );
            newEntry.DefineParameter( CONFENTRY_KILLLONGTIME, "Kill long time (seconds)", ConfValueTypes.advInt, "300" );
            newEntry.DefineParameter( CONFENTRY_KILLMEMORY, "Kill on memory usage (mbytes)", ConfValueTypes.advInt, "1000" );
            newEntry.DefineParameter( CONFENTRY_DEBUGWRITELINELOG, "Debug writeline log? (true/false)", ConfValueTypes.advBool, "false" );
            newEntry.DefineParameter( CONFENTRY_DISCOVERY, "Server discovery enable? (true/false)", ConfValueTypes.advBool, "true" );
            newEntry.DefineParameter( CONFENTRY_SSLENABLE, "HTTPS enable? (true/false)", ConfValueTypes.advBool, "false" );

            newEntry.DefineParameter( CONFENTRY_EXITIFANYMODULELOADINGFAILS, "Exit if any module loading fails", ConfValueTypes.advBool, "true" );

            newEntry.DefineParameter( CONFENTRY_LOGCOMMDATA, "Record comm.data details in memory", ConfValueTypes.advBool, "false" );

            newEntry.DefineParameter( CONFENTRY_CONCURRENTTASKS, "Concurrent tasks (piece)[0-not limited]", ConfValueTypes.advInt, "0" );

			newEntry.DefineParameter( CONFENTRY_INSTALLATION_NUMBER, "Installation number", ConfValueTypes.advString, "" );
			newEntry.DefineParameter(CONFENTRY_SYSTEM_NUMBER, "System number", ConfValueTypes.advString, "" );
			newEntry.DefineParameter( CONFENTRY_WMS_INSTALLATION_LOCATION, "WMS installation location", ConfValueTypes.advString, "" );

			conf.RegisterService( newEntry );

		}

		/// <summary>
		/// Builds the same WMS location parameter that a new entry defines, with an empty value and
		/// default, for adding to an existing entry.
		/// </summary>
		public static ParameterEntry AddWMSLocationConfig()
		{
			return new ParameterEntry()
			{
				Name = CONFENTRY_WMS_INSTALLATION_LOCATION,
				Value = "",
				Default = "",
				ValueType = ConfValueTypes.advString,
				Description = "WMS installation location"
			};
		}

		public void SetForcePort( int port )
		{
			this.BaseAddress = new Uri( "http://localhost:" + port.ToString() );
			this.SSLEnable = false;
		}

		/// <summary>
		/// Replaces the list in memory only, split the same way as in the constructor, with the
		/// admin module appended again.
		/// </summary>
		public void OverrideModules( string modules )
		{
			this.ModuleList = new List<string>( modules.Split( ',' ) );
			this.ModuleList.Add( "BxServiceBroker.Admin.WebAPI.dll" );
		}

		/// <summary>
		/// Keeps only databases whose DatabaseName equals the argument exactly and marks each kept
		/// one active. All others are removed from the in-memory list, and a name with no match
		/// leaves it empty. Select changes the objects themselves, and ToList runs it at once.
		/// </summary>
		public void OverrideDatabase( string database )
		{
			this.ServiceConfiguration.DatabaseConfig.Databases =
			 this.ServiceConfiguration.DatabaseConfig.Databases
			 .Where( x => x.DatabaseName == database )
			 .Select( x =>
			   {
				   x.Active = true;
				   return x;
			   }
			 ).ToList();
		}

		public void UnregisterInstalledModule( string moduleName )
		{
			RegisterOrUnregisterInstalledModule( moduleName, false );
		}

		public void RegisterInstalledModule( string moduleName )
		{
			RegisterOrUnregisterInstalledModule( moduleName, true );
		}

		/// <summary>
		/// Reloads from storage first, so in-memory overrides are not saved. The list is rebuilt
		/// from the stored value without the admin module, so that module is not written back. With
		/// stored "a.dll,b.dll", registering "c.dll" saves "a.dll,b.dll,c.dll", and unregistering
		/// "a.dll" saves "b.dll". Duplicates are not added, and only the first match is removed.
		/// </summary>
		protected void RegisterOrUnregisterInstalledModule( string moduleName, bool register )
		{
			LoadConf();
			this.ModuleList = new List<string>( ServiceEntry.GetParameter( CONFENTRY_MODULES ).Split( ',' ) );

			if ( register )
			{
				if ( !ModuleList.Contains( moduleName ) )
					ModuleList.Add( moduleName );
			}
			else
			{
				if ( ModuleList.Contains( moduleName ) )
					ModuleList.Remove( moduleName );
			}

			// Writes the edited list into the MODULES parameter of the reloaded entry before
			// saving.
			foreach ( var parameter in ServiceEntry.Parameters )
			{
				if ( parameter.Name == CONFENTRY_MODULES )
				{
					parameter.Value = String.Join( ",", ModuleList.ToArray() );
				}
			}


			ServiceConfiguration.Save();
		}

	}
}
