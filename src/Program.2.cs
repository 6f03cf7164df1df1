using BxServiceBroker.Admin.Data;
using NLog;

namespace BxServiceBroker
{
    class Program
    {
        static void Main(string[] args)
        {
          new BxServiceBrokerMain().Run();
        }
    }
}
