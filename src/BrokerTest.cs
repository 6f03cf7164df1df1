using System;
using System.Net.Http;
using BxServiceBroker.Admin.Data;
using Newtonsoft.Json;

namespace BxServiceBrokerTest
{
    // The console self-test: asks the running broker for its admin status and prints it
    public class BrokerTest
    {
        public void Test(Uri baseAddress)
        {
            using (HttpClient client = new HttpClient())
            {
                HttpResponseMessage response = client.GetAsync(new Uri(baseAddress, "api/admin_status")).Result;
                response.EnsureSuccessStatusCode();
                StatusInfo status = JsonConvert.DeserializeObject<StatusInfo>(response.Content.ReadAsStringAsync().Result);

                Console.WriteLine("Self-test: server version " + status.ServerVersion + ", status " + status.Status);
                foreach (ModuleInfo module in status.Modules)
                {
                    Console.WriteLine("  Module " + module.ModuleName + ": " + module.RunStatus);
                }
            }
        }
    }
}
