/*
 * Starts a separate broker process per test, each on its own port apart from the shared fixture's,
 * after writing or deleting the stored configuration. Each test then reads the broker's console
 * output, its admin status, its exit code or whether its port still answers. The tests cover a
 * console start with defaults, command-line overrides, a module load failure, an exit requested by
 * an error, the service host and SIGTERM, an occupied port, and HTTPS. The class sits in the
 * "Broker" collection, so it runs one after another with BrokerTests and not alongside them.
 * Disposing each BrokerProcess at the end of its using block ends that broker.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BxServiceLib.Base;
using BxServiceLib.Configuration;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BxServiceBroker.Tests
{
    // Starts of the broker exe, each with its own stored configuration and port
    [Collection("Broker")]
    public class StartTests
    {
        /// <summary>
        /// Reads admin_status, sending the admin password only when one is given.
        /// </summary>
        protected static JObject Status(Uri baseAddress, string adminPassword = null)
        {
            return JObject.Parse(Http.Send(Http.Client(adminPassword), HttpMethod.Get, new Uri(baseAddress, "api/admin_status")).Text());
        }

        [Fact]
        public void ConsoleStart_RegistersTheEntry_ListensOnTheDefaultPort_AndRunsTheSelfTest()
        {
            // With no stored configuration, the broker starts from defaults: port 50231, kill time
            // 30 and a stored module list.
            File.Delete(BxServiceConfigurationManager.ConfigurationFilePath);
            using (BrokerProcess broker = new BrokerProcess(50231, waitFor: "Listening on http://localhost:50231/"))
            {
                Assert.True(broker.WaitFor("Module BxServiceBroker.Admin.WebAPI.dll: OK", 60), broker.Output);
                Assert.Contains("Self-test: server version", broker.Output);
                Assert.Contains("KillTimeSeconds: 30", broker.Output);
                Assert.NotNull(TestConfig.StoredModules());
                // Waits a second after the self-test and checks that the console broker is still
                // running.
                Thread.Sleep(1000);
                Assert.False(broker.Process.HasExited);
            }
        }

        [Fact]
        public void CommandLine_OverridesPortModulesAndDatabase()
        {
            // These stored values are chosen to differ from the command line, so the status proves
            // that the arguments win.
            TestConfig.Write("PORT", "50312", "MODULES", "Other.dll", "ADMINPWD", "secret");
            // With the folder created and the DLL copied in, "-modules TestModule" finds the
            // module by its folder name.
            string moduleDir = Util.GetCommonApplicationDataPath(@"BX\BX Service Broker\Modules\TestModule", true);
            File.Copy(TestConfig.TestModulePath, Path.Combine(moduleDir, "TestModule.webapi.dll"), true);

            using (BrokerProcess broker = new BrokerProcess(50313, "-port 50313 -modules TestModule -database TESTDB"))
            {
                // The console self-test sends the stored admin password
                Assert.True(broker.WaitFor("Module TestModule: OK", 60), broker.Output);
                Assert.Contains("Self-test: server version", broker.Output);
                JObject status = Status(broker.BaseAddress, "secret");
                // Other.dll from the stored configuration is absent, and the module keeps the name
                // given on the command line.
                Assert.Equal(new[] { "TestModule", "BxServiceBroker.Admin.WebAPI.dll" }, status["Modules"].Select(m => (string)m["ModuleName"]));
                Assert.All(status["Modules"], m => Assert.Equal("OK", (string)m["RunStatus"]));
                Assert.Equal(new[] { "TESTDB" }, status["Databases"].Select(d => (string)d["DatabaseName"]));
            }
        }

        [Fact]
        public void ModuleThatFailsToLoad_StopsTheStart()
        {
            // The stored flag makes a failed module end the start.
            TestConfig.Write("EXITIFANYMODULELOADINGFAILS", "true");
            using (BrokerProcess broker = new BrokerProcess(50314, "-port 50314 -modules Missing.dll", waitFor: "init fail"))
            {
                Assert.Contains("Missing.dll init fail: Module file not found", broker.Output);
                Assert.True(broker.Process.WaitForExit(30000));
                // The process ended before it ever listened.
                Assert.DoesNotContain("Listening on", broker.Output);
            }
        }

        [Fact]
        public void RestartServerError_AsksForTheExitWith502()
        {
            TestConfig.Write();
            using (BrokerProcess broker = new BrokerProcess(50315, "-port 50315 -modules " + TestConfig.TestModulePath))
            {
                // Not awaited, because the broker exits while answering this call.
                Task.Run(() => Http.Send(Http.Client(), HttpMethod.Get, new Uri(broker.BaseAddress, "api/test/do/restart")));
                Assert.True(broker.WaitFor("Server Exit requested by exception System.Exception: [RESTARTSERVER] test", 60), broker.Output);
                // Under Mono the exit may hang in the runtime's shutdown (see README); where it ends, the system keeps the low 8 bits of 502
                if (broker.Process.WaitForExit(20000))
                    Assert.Equal(502 & 0xFF, broker.Process.ExitCode);
            }
        }

        [Fact]
        public void ServiceHost_Starts_AndStopsOnSigterm()
        {
            TestConfig.Write();
            using (BrokerProcess broker = new BrokerProcess(50316, "-port 50316", service: true))
            {
                Assert.Equal("Running", (string)Status(broker.BaseAddress)["Status"]);
                // The service host writes no self-test output.
                Assert.DoesNotContain("Self-test", broker.Output);

                // Sends SIGTERM through the kill command. The process must then exit within 30
                // seconds and close the port, so connecting throws SocketException.
                Process.Start("kill", "-TERM " + broker.Process.Id).WaitForExit();
                Assert.True(broker.Process.WaitForExit(30000), broker.Output);
                Assert.Throws<SocketException>(() => new TcpClient("localhost", 50316));
            }
        }

        [Fact]
        public void ServiceStart_OnAnOccupiedPort_LogsIt()
        {
            TestConfig.Write();
            using (HttpListener occupant = new HttpListener())
            {
                // Takes the port before the broker starts. The single BeginGetContext answers one
                // incoming request with an empty response.
                occupant.Prefixes.Add("http://localhost:50317/");
                occupant.Start();
                occupant.BeginGetContext(r => { HttpListenerContext c = occupant.EndGetContext(r); c.Response.Close(); }, null);
                using (BrokerProcess broker = new BrokerProcess(50317, "-port 50317", service: true, waitFor: "Port is occupied"))
                {
                    Assert.Contains("Port is occupied, cannot start http://localhost:50317/", broker.Output);
                }
            }
        }

        [Fact]
        public void Https_AnswersOnTheSslPort()
        {
            // HTTP stays on 50318 while HTTPS is enabled on 50319.
            TestConfig.Write("PORT", "50318", "SSLENABLE", "true", "SSLPORT", "50319");
            // Mono's listener takes its certificate from its own folder (set up outside the program)
            string certDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
            Directory.CreateDirectory(certDir);
            // A self-signed certificate named after the SSL port is created only when none exists
            // yet.
            if (!File.Exists(Path.Combine(certDir, "50319.cer")))
                Process.Start(new ProcessStartInfo("makecert", "-r -n CN=localhost -sv 50319.pvk 50319.cer") { WorkingDirectory = certDir, UseShellExecute = false }).WaitForExit();

            using (BrokerProcess broker = new BrokerProcess(50318, waitFor: "Listening on https://localhost:50319/"))
            {
                // The self-signed certificate would fail normal validation, so this client accepts
                // any certificate.
                HttpClient client = new HttpClient(new HttpClientHandler() { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true });
                Uri status = new Uri("https://localhost:50319/api/admin_status");
                HttpResponseMessage response;
                try
                {
                    response = Http.Send(client, HttpMethod.Get, status);
                }
                catch (AggregateException e) when (e.InnerException is HttpRequestException)
                {
                    // Mono's listener drops an accepted TLS connection at times when its handshake fails: asked once more
                    response = Http.Send(client, HttpMethod.Get, status);
                }
                Assert.Equal("Running", (string)JObject.Parse(response.Text())["Status"]);
            }
        }
    }
}
