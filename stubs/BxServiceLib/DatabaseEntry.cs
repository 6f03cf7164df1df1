// Stand-in for the maker's BxServiceLib library, which cannot be had: written from the broker's
// calls only. One database (company) the services can serve.
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace BxServiceLib.Configuration
{
    public class DatabaseEntry
    {
        private static readonly XmlSerializer myListSerializer = new XmlSerializer(typeof(List<DatabaseEntry>));

        public string DatabaseName { get; set; }

        public string CompanyName { get; set; }

        public string Server { get; set; }

        public int Port { get; set; }

        public string Language { get; set; }

        public string SAPUsername { get; set; }

        public string SQLUser { get; set; }

        public string SQLVersion { get; set; }

        public bool Active { get; set; }

        /// <summary>
        /// Turns a list of database entries into one XML string (null counts as an empty list).
        /// </summary>
        public static string FromList(List<DatabaseEntry> databases)
        {
            using (StringWriter writer = new StringWriter())
            {
                myListSerializer.Serialize(writer, databases ?? new List<DatabaseEntry>());
                return writer.ToString();
            }
        }

        /// <summary>
        /// Reads back a string made by FromList; a null or empty string gives an empty list.
        /// </summary>
        public static List<DatabaseEntry> ToList(string databases)
        {
            if (string.IsNullOrWhiteSpace(databases))
            {
                return new List<DatabaseEntry>();
            }
            using (StringReader reader = new StringReader(databases))
            {
                List<DatabaseEntry> result = (List<DatabaseEntry>)myListSerializer.Deserialize(reader);
                return result ?? new List<DatabaseEntry>();
            }
        }
    }
}
