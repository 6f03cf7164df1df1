using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BxServiceLib.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BxServiceBroker.Tests
{
    // The stored configuration that a started broker reads, written through the broker's own registration
    public static class TestConfig
    {
        public static string OutDir = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(TestConfig).Assembly.Location), ".."));
        public static string TestModulePath = Path.Combine(OutDir, "testmodule", "TestModule.webapi.dll");

        // A fresh configuration: the broker's entry with its defaults, the databases TESTDB and OTHERDB, then the given name/value pairs
        public static void Write(params string[] nameValues)
        {
            File.Delete(BxServiceConfigurationManager.ConfigurationFilePath);
            BrokerConfiguration.RegisterConfigurationDefinition();
            BxServiceConfigurationManager conf = new BxServiceConfigurationManager();
            conf.Load();
            ServiceEntry entry = conf.GetConfigurationForService(BrokerConfiguration.BXSERVICEID);
            foreach (string db in new[] { "TESTDB", "OTHERDB" })
            {
                conf.DatabaseConfig.Databases.Add(new DatabaseEntry() { DatabaseName = db, CompanyName = db + " Ltd", Server = "localhost", Active = true });
                entry.Databases.Add(db);
            }
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                if (nameValues[i] == "ADMINPWD")
                    conf.ServiceConfig.GlobalParameters.Add(new ParameterEntry() { Name = "ADMINPWD", Value = nameValues[i + 1] });
                else
                    entry.Parameters.First(p => p.Name == nameValues[i]).Value = nameValues[i + 1];
            }
            conf.Save();
        }

        public static string StoredModules()
        {
            BxServiceConfigurationManager conf = new BxServiceConfigurationManager();
            conf.Load();
            return conf.GetConfigurationForService(BrokerConfiguration.BXSERVICEID).GetParameter("MODULES");
        }
    }

    // The broker exe started as users start it: in a console, or under mono-service
    public class BrokerProcess : IDisposable
    {
        public Process Process { get; private set; }
        public readonly Uri BaseAddress;
        protected StringBuilder myOutput;

        public BrokerProcess(int port, string args = "", bool service = false, string waitFor = "Listening on")
        {
            BaseAddress = new Uri("http://localhost:" + port + "/");
            for (int attempt = 1; ; attempt++)
            {
                // A broker of an earlier test (or of the failed attempt) may still be closing its port
                for (int i = 0; i < 50 && PortAnswers(port); i++)
                    Thread.Sleep(200);
                string lockFile = Path.Combine(Path.GetTempPath(), "bxbroker" + port + ".lock");
                // mono-service does not start beside the lock file of a killed earlier run
                File.Delete(lockFile);
                ProcessStartInfo psi = new ProcessStartInfo(service ? "mono-service" : "mono", (service ? "--no-daemon -l:" + lockFile + " " : "") + "BxServiceBroker.exe " + args)
                {
                    WorkingDirectory = TestConfig.OutDir,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = true
                };
                // More thread-pool threads from the start, as the README's start command sets (calls that wait hold their threads)
                psi.EnvironmentVariables["MONO_THREADS_PER_CPU"] = "50";
                myOutput = new StringBuilder();
                StringBuilder output = myOutput;
                Process = new Process() { StartInfo = psi };
                Process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                Process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                Process.Start();
                Process.BeginOutputReadLine();
                Process.BeginErrorReadLine();
                Process.StandardInput.Close();
                if (waitFor == null || WaitFor(waitFor, 60))
                    return;
                // Mono's open race (README, "Under Mono"): the broker is started again, up to three times
                if (attempt > 3 || !Output.Contains(OpenRace))
                    Assert.True(false, "Broker did not print '" + waitFor + "':\n" + Output);
                Dispose();
            }
        }

        // The frame of the NullReferenceException that Mono's WCF listener throws at times when the server is opened
        public const string OpenRace = "HttpSelfHostServer.BeginAcceptChannel";

        public static bool PortAnswers(int port)
        {
            try
            {
                new System.Net.Sockets.TcpClient("localhost", port).Close();
                return true;
            }
            catch (System.Net.Sockets.SocketException)
            {
                return false;
            }
        }

        public string Output
        {
            get { lock (myOutput) return myOutput.ToString(); }
        }

        public bool WaitFor(string text, int seconds)
        {
            for (int i = 0; i < seconds * 10 && !Output.Contains(text); i++)
            {
                if ((Process.HasExited || Output.Contains(OpenRace)) && !Output.Contains(text))
                {
                    Thread.Sleep(200);
                    return Output.Contains(text);
                }
                Thread.Sleep(100);
            }
            return Output.Contains(text);
        }

        public void Dispose()
        {
            if (!Process.HasExited)
            {
                Process.Kill();
                Process.WaitForExit(10000);
            }
        }
    }

    // Requests to the broker, with the admin password cookie when one is given
    public static class Http
    {
        static Http()
        {
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.DefaultConnectionLimit = 20;
        }

        public static HttpClient Client(string adminPassword = null)
        {
            HttpClient client = new HttpClient(new HttpClientHandler() { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(180) };
            if (adminPassword != null)
                client.DefaultRequestHeaders.Add("Cookie", BasicAuthenticationMessageHandler.COOKIE_ADMINPASS + "=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(adminPassword)));
            return client;
        }

        public static string Basic(string user)
        {
            return "Basic " + Convert.ToBase64String(Encoding.GetEncoding("iso-8859-1").GetBytes(user + ":pwd"));
        }

        public static HttpResponseMessage Send(HttpClient client, HttpMethod method, Uri uri, string body = null, params string[] headers)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, uri);
            request.Headers.ConnectionClose = true;
            if (body != null)
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            for (int i = 0; i < headers.Length; i += 2)
                request.Headers.TryAddWithoutValidation(headers[i], headers[i + 1]);
            // Off the test's synchronization context, so that waiting on the answer cannot block its continuation
            return Task.Run(() => client.SendAsync(request)).Result;
        }

        public static string Text(this HttpResponseMessage response)
        {
            return Task.Run(() => response.Content.ReadAsStringAsync()).Result;
        }
    }
}
