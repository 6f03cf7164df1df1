// Stand-in for the maker's BxServiceLib library, which cannot be had: written from the broker's
// calls only. The stored configuration: the services with the global parameters, and the databases.
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BxServiceLib.Configuration
{
    /// <summary>
    /// Root of the configuration file.
    /// </summary>
    [XmlRoot("BxServiceConfiguration")]
    public class BxServiceConfiguration
    {
        private ServiceConfigSection myServiceConfig = new ServiceConfigSection();
        private DatabaseConfigSection myDatabaseConfig = new DatabaseConfigSection();

        public ServiceConfigSection ServiceConfig
        {
            get { return myServiceConfig; }
            set { myServiceConfig = value ?? new ServiceConfigSection(); }
        }

        public DatabaseConfigSection DatabaseConfig
        {
            get { return myDatabaseConfig; }
            set { myDatabaseConfig = value ?? new DatabaseConfigSection(); }
        }
    }

    /// <summary>
    /// Parameters shared by all services (ADMINPWD among them) and the entries of the services.
    /// </summary>
    public class ServiceConfigSection
    {
        private List<ParameterEntry> myGlobalParameters = new List<ParameterEntry>();
        private List<ServiceEntry> myServices = new List<ServiceEntry>();

        public List<ParameterEntry> GlobalParameters
        {
            get { return myGlobalParameters; }
            set { myGlobalParameters = value ?? new List<ParameterEntry>(); }
        }

        public List<ServiceEntry> Services
        {
            get { return myServices; }
            set { myServices = value ?? new List<ServiceEntry>(); }
        }
    }

    /// <summary>
    /// The databases known to the services.
    /// </summary>
    public class DatabaseConfigSection
    {
        private List<DatabaseEntry> myDatabases = new List<DatabaseEntry>();

        public List<DatabaseEntry> Databases
        {
            get { return myDatabases; }
            set { myDatabases = value ?? new List<DatabaseEntry>(); }
        }
    }
}
