// Stand-in for the maker's BxLibCore library, which cannot be had: written from the broker's
// calls only. Holds the switch for debug write-line logging.
namespace BxLibCore
{
    public static class BxCoreUtility
    {
        /// <summary>
        /// Whether debug write-line logging is on; the broker sets it from its configuration.
        /// </summary>
        public static bool UseDebugWriteLine { get; set; }
    }
}
