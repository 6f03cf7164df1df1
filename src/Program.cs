using BxServiceBroker.Admin.Data;
using NLog;
using System;
using System.ServiceProcess;

namespace BxServiceBroker
{
    class Program
    {
        static void Main(string[] args)
        {
            BxServiceBrokerMain.RunParameters runParams = new BxServiceBrokerMain.RunParameters();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "-port") runParams.ForcePort = int.Parse(args[i + 1]);
                else if (args[i] == "-modules") runParams.ModulesToLoad = args[i + 1];
                else if (args[i] == "-database") runParams.Database = args[i + 1];
            }

            // Mono reports UserInteractive false in a console too; there the service host is mono-service
            bool isService = Type.GetType("Mono.Runtime") == null ? !Environment.UserInteractive : Environment.CommandLine.Contains("mono-service");
            if (isService)
                ServiceBase.Run(new BrokerService(runParams));
            else
                new BxServiceBrokerMain().Run(runParams);
        }
    }
}
