// Stand-in for the maker's BxServiceLib library, which cannot be had: written from the broker's
// calls only. The configuration of one service: its parameters and the databases it serves.
using System.Collections.Generic;
using System.Globalization;

namespace BxServiceLib.Configuration
{
    public class ServiceEntry
    {
        private List<ParameterEntry> myParameters = new List<ParameterEntry>();
        private List<string> myDatabases = new List<string>();

        /// <summary>
        /// For serialization.
        /// </summary>
        public ServiceEntry()
        {
        }

        public ServiceEntry(string id)
        {
            ID = id;
        }

        public string ID { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }

        public string WindowsServiceName { get; set; }

        public string LogFilename { get; set; }

        public List<ParameterEntry> Parameters
        {
            get { return myParameters; }
            set { myParameters = value ?? new List<ParameterEntry>(); }
        }

        /// <summary>
        /// Names of the databases this service serves.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItem("DatabaseName")]
        public List<string> Databases
        {
            get { return myDatabases; }
            set { myDatabases = value ?? new List<string>(); }
        }

        /// <summary>
        /// The value of the named parameter, or null when there is no such parameter.
        /// </summary>
        public string GetParameter(string name)
        {
            ParameterEntry entry = myParameters.Find(p => p.Name == name);
            return entry == null ? null : entry.Value;
        }

        /// <summary>
        /// The named parameter as an int; defaultValue when absent or not a number.
        /// </summary>
        public int GetParameterInt(string name, int defaultValue)
        {
            int result;
            string value = GetParameter(name);
            if (value != null && int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            {
                return result;
            }
            return defaultValue;
        }

        /// <summary>
        /// The named parameter as a bool ("true"/"false", any case); defaultValue when absent or
        /// not a bool.
        /// </summary>
        public bool GetParameterBool(string name, bool defaultValue)
        {
            bool result;
            string value = GetParameter(name);
            if (value != null && bool.TryParse(value.Trim(), out result))
            {
                return result;
            }
            return defaultValue;
        }

        /// <summary>
        /// Adds a parameter whose value and default are defaultValue.
        /// </summary>
        public void DefineParameter(string name, string description, ConfValueTypes type, string defaultValue)
        {
            myParameters.Add(new ParameterEntry()
            {
                Name = name,
                Description = description,
                ValueType = type,
                Value = defaultValue,
                Default = defaultValue
            });
        }
    }
}
