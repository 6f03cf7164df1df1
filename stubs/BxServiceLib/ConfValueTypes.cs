// Stand-in for the maker's BxServiceLib library, which cannot be had: written from the broker's
// calls only. The kinds of value a configuration parameter holds.
namespace BxServiceLib.Configuration
{
    public enum ConfValueTypes
    {
        advString,
        advInt,
        advBool
    }
}
