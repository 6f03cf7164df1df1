/*
 * Hosts the broker as an operating-system service: the constructor names the service and keeps the
 * run parameters, OnStart builds a service-mode broker and runs it, and OnStop stops that broker.
 */
using System.ServiceProcess;

namespace BxServiceBroker
{
    // Runs the broker as a service (under Mono: mono-service); Run returns after the start
    public class BrokerService : ServiceBase
    {
        protected BxServiceBrokerMain myBroker;
        protected BxServiceBrokerMain.RunParameters myRunParams;

        public BrokerService(BxServiceBrokerMain.RunParameters runParams)
        {
            ServiceName = BrokerConfiguration.BXSERVICE_WINDOWSSERVICENAME;
            myRunParams = runParams;
        }

        protected override void OnStart(string[] args)
        {
            myBroker = new BxServiceBrokerMain() { IsService = true };
            myBroker.Run(myRunParams);
        }

        protected override void OnStop()
        {
            myBroker.Stop();
        }
    }
}
