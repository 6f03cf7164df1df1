// Stand-in for the maker's BxServiceLib library, which cannot be had: written from the broker's
// calls only. One named configuration parameter.
namespace BxServiceLib.Configuration
{
    public class ParameterEntry
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public string Default { get; set; }

        public ConfValueTypes ValueType { get; set; }

        public string Description { get; set; }
    }
}
