/*
 * Reads the stored ADMINPWD parameter, sends it base64-encoded in the admin password cookie,
 * fetches api/admin_status, and prints the version, status and each module's run status.
 */
using System;
using System.Net.Http;
using System.Text;
using BxServiceBroker.Admin.Data;
using Newtonsoft.Json;

namespace BxServiceBrokerTest
{
    // The console self-test: asks the running broker for its admin status and prints it
    public class BrokerTest
    {
        public void Test(Uri baseAddress)
        {
            // Cookies are turned off in the handler, so the Cookie header added by hand is what
            // goes out.
            using (HttpClient client = new HttpClient(new HttpClientHandler() { UseCookies = false }))
            {
                // The stored admin password as the login page sends it
                BxServiceLib.Configuration.ParameterEntry adminPwd = BxServiceBroker.BrokerConfiguration.Me.ServiceConfiguration.ServiceConfig.GlobalParameters.Find(i => i.Name == "ADMINPWD");
                if (adminPwd != null && !string.IsNullOrEmpty(adminPwd.Value))
                    client.DefaultRequestHeaders.Add("Cookie", BxServiceBroker.BasicAuthenticationMessageHandler.COOKIE_ADMINPASS + "=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(adminPwd.Value)));
                HttpResponseMessage response = client.GetAsync(new Uri(baseAddress, "api/admin_status")).Result;
                // A 401 or any other non-success status throws here; in console mode Run catches
                // it and prints it as a test error.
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
