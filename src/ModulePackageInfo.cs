/*
 * XML shape of package.xml: root element Module with ModuleName, Title and Description children.
 */
using System.Reflection;
using System.Xml.Serialization;

namespace BxServiceBroker
{
    [XmlRoot("Module")]
    public class ModulePackageInfo
    {
        public string ModuleName { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
    }
}
