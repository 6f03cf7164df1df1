// Stand-in for the maker's BxServiceLib library, which cannot be had: written from the broker's
// calls only. Loads and saves the configuration file and answers questions about it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using BxServiceLib.Base;

namespace BxServiceLib.Configuration
{
    public class BxServiceConfigurationManager
    {
        /// <summary>
        /// Name of the configuration file, kept in the folder ConfigurationSubdir below the
        /// common application data folder.
        /// </summary>
        public const string ConfigurationFileName = "BxServiceConfiguration.xml";

        /// <summary>
        /// Folder of the configuration file below the common application data folder.
        /// </summary>
        public const string ConfigurationSubdir = "BX";

        private static readonly XmlSerializer mySerializer = new XmlSerializer(typeof(BxServiceConfiguration));
        private static readonly object myInstanceLock = new object();
        private static BxServiceConfigurationManager myInstance;

        private readonly object myLock = new object();
        private BxServiceConfiguration myConfiguration = new BxServiceConfiguration();

        /// <summary>
        /// Full path of the configuration file (the folder is not created).
        /// </summary>
        public static string ConfigurationFilePath
        {
            get { return Path.Combine(Util.GetCommonApplicationDataPath(ConfigurationSubdir, false), ConfigurationFileName); }
        }

        public ServiceConfigSection ServiceConfig
        {
            get { return myConfiguration.ServiceConfig; }
        }

        public DatabaseConfigSection DatabaseConfig
        {
            get { return myConfiguration.DatabaseConfig; }
        }

        /// <summary>
        /// The one shared manager, created and loaded on the first call.
        /// </summary>
        public static BxServiceConfigurationManager LoadInstance()
        {
            lock (myInstanceLock)
            {
                if (myInstance == null)
                {
                    BxServiceConfigurationManager manager = new BxServiceConfigurationManager();
                    manager.Load();
                    myInstance = manager;
                }
                return myInstance;
            }
        }

        /// <summary>
        /// Reads the configuration file; a missing file gives an empty configuration.
        /// </summary>
        public void Load()
        {
            lock (myLock)
            {
                string path = ConfigurationFilePath;
                if (!File.Exists(path))
                {
                    myConfiguration = new BxServiceConfiguration();
                    return;
                }
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    myConfiguration = (BxServiceConfiguration)mySerializer.Deserialize(stream) ?? new BxServiceConfiguration();
                }
            }
        }

        /// <summary>
        /// Writes the configuration file, creating its folder.
        /// </summary>
        public void Save()
        {
            lock (myLock)
            {
                string folder = Util.GetCommonApplicationDataPath(ConfigurationSubdir, true);
                string path = Path.Combine(folder, ConfigurationFileName);
                using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    mySerializer.Serialize(stream, myConfiguration);
                }
            }
        }

        /// <summary>
        /// The entry of the service with that ID, or null.
        /// </summary>
        public ServiceEntry GetConfigurationForService(string id)
        {
            lock (myLock)
            {
                return ServiceConfig.Services.Find(s => s.ID == id);
            }
        }

        /// <summary>
        /// Adds the entry; where an entry with that ID exists, adds to it each parameter it lacks
        /// and keeps its existing values. Then saves.
        /// </summary>
        public void RegisterService(ServiceEntry entry)
        {
            lock (myLock)
            {
                ServiceEntry existing = ServiceConfig.Services.Find(s => s.ID == entry.ID);
                if (existing == null)
                {
                    ServiceConfig.Services.Add(entry);
                }
                else
                {
                    foreach (ParameterEntry parameter in entry.Parameters)
                    {
                        if (!existing.Parameters.Any(p => p.Name == parameter.Name))
                        {
                            existing.Parameters.Add(parameter);
                        }
                    }
                }
                Save();
            }
        }

        /// <summary>
        /// The active databases whose names the service's Databases lists; empty when the
        /// service is absent.
        /// </summary>
        public List<DatabaseEntry> GetDatabasesForService(string id)
        {
            lock (myLock)
            {
                ServiceEntry service = ServiceConfig.Services.Find(s => s.ID == id);
                if (service == null)
                {
                    return new List<DatabaseEntry>();
                }
                return DatabaseConfig.Databases
                    .Where(d => d.Active && service.Databases.Contains(d.DatabaseName))
                    .ToList();
            }
        }
    }
}
