using System;

namespace BxServiceCommon
{
    // A POST or PUT call kept out of its company's write pool
    [AttributeUsage(AttributeTargets.Method)]
    public class BXReadOnlyActionAttribute : Attribute
    {
    }

    // A call that runs in its company's write pool, whatever its HTTP method
    [AttributeUsage(AttributeTargets.Method)]
    public class BXReadWriteActionAttribute : Attribute
    {
    }

    // A call allowed to run for Duration seconds (0: KILLLONGTIME) before the process monitor kills it
    [AttributeUsage(AttributeTargets.Method)]
    public class BXLongActionAttribute : Attribute
    {
        public int Duration { get; set; }
    }
}
