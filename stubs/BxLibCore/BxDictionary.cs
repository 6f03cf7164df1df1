// Stand-in for the maker's BxLibCore library, which cannot be had: written from the broker's
// calls only. A plain dictionary.
using System.Collections.Generic;

namespace BxLibCore
{
    public class BxDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}
