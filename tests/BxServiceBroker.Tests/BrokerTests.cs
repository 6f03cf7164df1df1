/*
 * Runs one shared broker process for every test class in the "Broker" collection and checks it
 * only from outside, through HTTP, UDP, its console output and its log file. The fixture writes
 * the stored configuration first and then starts the broker, so the broker starts with those
 * values. Send goes through a client without credentials. Admin goes through a client carrying the
 * admin password, requires a success status and parses the JSON answer. The broker's logs, access
 * tokens, pools and statistics persist from one test to the next. For that reason tests use their
 * own tokens and device names, and they pick log entries by URI or method rather than by position
 * alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BxServiceLib.Base;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BxServiceBroker.Tests
{
    // One broker for the jobs that a running broker serves: the test module from a given path, a module that is missing,
    // one write call per company at a time, short kill time, bodies kept in the log, an admin password
    public class BrokerFixture : IDisposable
    {
        /// <summary>
        /// Tests compare this port with the welcome page and the discovery answer, and the test
        /// module's SetPorts call must report it first.
        /// </summary>
        public const int Port = 50311;
        public const string Password = "secret";
        public readonly BrokerProcess Broker;

        public BrokerFixture()
        {
            // Arguments alternate name, value. Several tests depend on these values.
            // CONCURRENTTASKS 1 makes the second write call wait in the queue. KILLTIME 4 lets a
            // 12-second call be reported as a runaway. LOGCOMMDATA true lets the admin log keep
            // the bodies. Missing.dll, together with EXITIFANYMODULELOADINGFAILS false, lets the
            // broker start and report the failed module.
            TestConfig.Write("PORT", Port.ToString(), "MODULES", TestConfig.TestModulePath + ",Missing.dll", "EXITIFANYMODULELOADINGFAILS", "false",
                "CONCURRENTTASKS", "1", "KILLTIME", "4", "LOGCOMMDATA", "true", "DISCOVERY", "true", "ADMINPWD", Password);
            // Constructed only after the configuration is written, so the started process reads
            // the values above.
            Broker = new BrokerProcess(Port);
        }

        public void Dispose()
        {
            // Runs once, after the last test of the collection, and ends the broker process.
            Broker.Dispose();
        }
    }

    /// <summary>
    /// Every class marked [Collection("Broker")] receives this same BrokerFixture instance, and
    /// xUnit runs those classes one after another rather than in parallel.
    /// </summary>
    [CollectionDefinition("Broker")]
    public class BrokerCollection : ICollectionFixture<BrokerFixture>
    {
    }

    [Collection("Broker")]
    public class BrokerTests
    {
        protected readonly Uri myBase;
        /// <summary>
        /// Carries no credentials; tests use it to show that admin routes and pages refuse
        /// anonymous callers.
        /// </summary>
        protected readonly HttpClient myClient = Http.Client();
        protected readonly HttpClient myAdmin = Http.Client(BrokerFixture.Password);

        protected readonly BrokerFixture myFixture;

        public BrokerTests(BrokerFixture fixture)
        {
            myFixture = fixture;
            myBase = fixture.Broker.BaseAddress;
        }

        /// <summary>
        /// The path is resolved against the broker's base address. The header arguments alternate
        /// name, value. The status is not checked, so tests can assert error codes.
        /// </summary>
        protected HttpResponseMessage Send(HttpMethod method, string path, string body = null, params string[] headers)
        {
            return Http.Send(myClient, method, new Uri(myBase, path), body, headers);
        }

        /// <summary>
        /// The assertion message carries the path, status and body to show why a call failed. An
        /// empty answer gives null because JToken.Parse throws on an empty string, and DELETE calls
        /// whose result is ignored may answer with no body.
        /// </summary>
        protected JToken Admin(HttpMethod method, string path, string body = null)
        {
            HttpResponseMessage response = Http.Send(myAdmin, method, new Uri(myBase, path), body);
            Assert.True(response.IsSuccessStatusCode, path + ": " + response.StatusCode + " " + response.Text());
            string text = response.Text();
            return text.Length == 0 ? null : JToken.Parse(text);
        }

        [Fact]
        public void LoadsModules_CallsTheirMethods_AndReportsAMissingOne()
        {
            // Modules are listed by file name, so the module configured by full path appears as
            // "TestModule.webapi.dll". The admin module appears even though MODULES does not name
            // it.
            JToken modules = Admin(HttpMethod.Get, "api/admin_status")["Modules"];
            Assert.Equal("OK", (string)modules.Single(m => (string)m["ModuleName"] == "TestModule.webapi.dll")["RunStatus"]);
            Assert.Equal("OK", (string)modules.Single(m => (string)m["ModuleName"] == "BxServiceBroker.Admin.WebAPI.dll")["RunStatus"]);
            Assert.StartsWith("Module file not found", (string)modules.Single(m => (string)m["ModuleName"] == "Missing.dll")["RunStatus"]);

            // The test module records each call the broker makes into it. The exact sequence is
            // asserted, so an added or reordered call makes this fail.
            List<string> calls = JsonConvert.DeserializeObject<List<string>>(Send(HttpMethod.Get, "api/test/do/calls").Text());
            Assert.Equal(new[] { "Initialize:True", "SetPorts:50311/50232", "SetConnectionManager", "BrokerReady" }, calls);
        }

        [Fact]
        public void ModuleCalls_AnswerWithProcessingTime_AndErrorsWithTheirHeaders()
        {
            HttpResponseMessage ok = Send(HttpMethod.Get, "api/test");
            Assert.Equal("\"hello\"", ok.Text());
            Assert.True(ok.Headers.Contains("X-ProcessingTime"));

            HttpResponseMessage failed = Send(HttpMethod.Get, "api/test/do/fail");
            Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
            // Message and stack trace travel URL-escaped in response headers, so both are
            // unescaped before comparing.
            Assert.Equal("test failure", Uri.UnescapeDataString(failed.Headers.GetValues("ExceptionMessage").First()));
            Assert.Contains("ActionExecutor", Uri.UnescapeDataString(failed.Headers.GetValues("StackTrace").First()));
        }

        [Fact]
        public void LogCommData_KeepsRequestAndResponseBodies_OutOfTheListView()
        {
            // The Basic credentials carry the company TESTDB, which a write call needs.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Post, "api/test/write/0", "\"logged body\"", "Authorization", Http.Basic("TESTDB\\bob")).StatusCode);

            // Other calls are logged too, so the entry is found by URI. The list view leaves
            // InputData empty, and only the single-entry view by ID carries the bodies.
            JToken entry = Admin(HttpMethod.Get, "api/admin_logs?limit=5").First(e => (string)e["RequestUri"] == "/api/test/write/0");
            Assert.Null((string)entry["InputData"]);
            JToken whole = Admin(HttpMethod.Get, "api/admin_logs/" + (int)entry["ID"]);
            Assert.Equal("\"logged body\"", (string)whole["InputData"]);
            Assert.Equal("\"logged body written\"", (string)whole["OutputData"]);
            Assert.Equal(HttpStatusCode.NotFound, Http.Send(myAdmin, HttpMethod.Get, new Uri(myBase, "api/admin_logs/999999")).StatusCode);
        }

        [Fact]
        public void Credentials_FromBasicAuthOrHeaders_ReachTaskInfoAndLicenceCheck()
        {
            // The user of token@db\user reaches the licence check: only "licensed" may use LICUSER
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Get, "api/test", null, "Authorization", Http.Basic("tok6@TESTDB\\licensed"), "X-Device-Name", "LICUSER").StatusCode);
            // With limit=1, the test relies on the newest request coming first.
            JToken logged = Admin(HttpMethod.Get, "api/admin_logs?limit=1").First();
            Assert.Equal("TESTDB", (string)logged["Company"]);
            Assert.Equal("licensed", (string)logged["Username"]);

            // The Database and Token headers give company and access token
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Get, "api/test", null, "Database", "TESTDB", "Token", "tok7", "X-Device-Name", "LIC_A").StatusCode);
            // The X-Device-Name value becomes the licence module under which the Token header
            // value is kept as the access token.
            JToken licence = Admin(HttpMethod.Get, "api/admin_accesstokens").Single(a => (string)a["Company"] == "TESTDB" && (string)a["LicenseModule"] == "LIC_A");
            Assert.Equal("tok7", (string)licence["ConnectionInfo"].Single()["AccessToken"]);

            // With no credentials the caller is not authenticated
            Assert.Equal("\"False\"", Send(HttpMethod.Get, "api/test/do/authenticated").Text());
        }

        [Fact]
        public void Licensing_RefusesUnlicensedUsersAndClientsOverTheMaximum()
        {
            HttpResponseMessage unlicensed = Send(HttpMethod.Get, "api/test", null, "Authorization", Http.Basic("TESTDB\\alice"), "X-Device-Name", "LICUSER");
            Assert.Equal(HttpStatusCode.Unauthorized, unlicensed.StatusCode);
            Assert.StartsWith("User is not licensed", unlicensed.Text());

            // The refusal message shows LIC_B allows one concurrent connection. Repeating the same
            // token does not count twice, but a second token over the limit is refused.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Get, "api/test", null, "Database", "TESTDB", "Token", "first", "X-Device-Name", "LIC_B").StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Get, "api/test", null, "Database", "TESTDB", "Token", "first", "X-Device-Name", "LIC_B").StatusCode);
            HttpResponseMessage over = Send(HttpMethod.Get, "api/test", null, "Database", "TESTDB", "Token", "second", "X-Device-Name", "LIC_B");
            Assert.Equal(HttpStatusCode.Unauthorized, over.StatusCode);
            Assert.StartsWith("User/terminal is over the maximum 1 concurrent connections", over.Text());
        }

        [Fact]
        public void AdminApi_DropsAClient_AndRefusesAWrongPassword()
        {
            // LIC_C is used only here, so connections from other tests do not count against it.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Get, "api/test", null, "Database", "TESTDB", "Token", "drop", "X-Device-Name", "LIC_C").StatusCode);
            Admin(HttpMethod.Delete, "api/admin_accesstokens?company=TESTDB&accessToken=drop");
            // The first DELETE already removed the token, so a second one finds nothing and
            // answers 404.
            Assert.Equal(HttpStatusCode.NotFound, Http.Send(myAdmin, HttpMethod.Delete, new Uri(myBase, "api/admin_accesstokens?company=TESTDB&accessToken=drop")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Get, "api/test", null, "Database", "TESTDB", "Token", "other", "X-Device-Name", "LIC_C").StatusCode);

            Assert.Equal(HttpStatusCode.Unauthorized, Http.Send(Http.Client("wrong"), HttpMethod.Get, new Uri(myBase, "api/admin_status")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Get, "api/admin_tasks").StatusCode);
        }

        [Fact]
        public void AdminApi_ListsARunningTask_AndTakesItsKill()
        {
            // The sleeping call runs in the background so its entry can be read while it is still
            // running. The loop polls up to five times because the task may not be listed at once.
            Task<HttpResponseMessage> sleeping = Task.Run(() => Send(HttpMethod.Get, "api/test/sleep/15"));
            JToken task = null;
            for (int i = 0; i < 5 && task == null; i++)
                task = Admin(HttpMethod.Get, "api/admin_tasks").FirstOrDefault(t => (string)t["Page"] == "Test.GetSleep");
            Assert.NotNull(task);
            Assert.Equal("/api/test/sleep/15", (string)task["RequestUri"]);

            // Under Mono the kill is deferred until the call returns (see README); the call is asked to end
            Admin(HttpMethod.Delete, "api/admin_tasks/" + (string)task["ID"]);
            // Only the return of the call is checked, within 30 seconds.
            Assert.True(sleeping.Wait(30000));
        }

        [Fact]
        public void ProcessMonitor_FindsARunawayCall_AfterKillTime()
        {
            // This call lasts longer than the 4-second kill time. Send returns only after the call
            // ends, so the monitor's message is expected in the output by then.
            Send(HttpMethod.Get, "api/test/sleep/12");
            Assert.Contains("Runaway task detected, killing: /api/test/sleep/12", myFixture.Broker.Output);
        }

        [Fact]
        public void WritePool_RunsOneWriteCallPerCompanyAtATime()
        {
            // The company comes from the Basic credentials, and the write pool is kept per
            // company.
            string auth = Http.Basic("TESTDB\\writer");
            // One after the other: the first call gives its slot back
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Post, "api/test/write/0", "\"a\"", "Authorization", auth).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Post, "api/test/write/0", "\"b\"", "Authorization", auth).StatusCode);

            // At once: while one runs, the next waits in the queue (a POST may reach Mono's self-host late, so each is awaited)
            Task<HttpResponseMessage> first = Task.Run(() => Send(HttpMethod.Post, "api/test/write/45", "\"1\"", "Authorization", auth));
            // The second call is started only after the first is seen running, so their order in
            // the pool is fixed.
            WaitForPool(p => p["TaskInfo"].Any());
            Task<HttpResponseMessage> second = Task.Run(() => Send(HttpMethod.Post, "api/test/write/0", "\"2\"", "Authorization", auth));
            JToken pool = WaitForPool(p => p["QueueInfo"].Any());
            Assert.Equal("/api/test/write/45", (string)pool["TaskInfo"].Single()["RequestUri"]);
            Assert.Equal("/api/test/write/0", (string)pool["QueueInfo"].Single()["RequestUri"]);
            // With CONCURRENTTASKS 1, the second call cannot finish while the first holds the
            // slot.
            Assert.False(second.IsCompleted);
            Assert.Equal("\"1 written\"", first.Result.Text());
            Assert.Equal("\"2 written\"", second.Result.Text());

            // A read-only POST stays out of the pool, and a write call needs a company
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Post, "api/test/read/0", "\"\"").StatusCode);
            // Without credentials there is no company, so the write call fails with 500 and the
            // reason is logged.
            Assert.Equal(HttpStatusCode.InternalServerError, Send(HttpMethod.Post, "api/test/write/0", "\"c\"").StatusCode);
            // With limit=2, the failed write must be among the two newest entries.
            JToken logged = Admin(HttpMethod.Get, "api/admin_logs?limit=2").First(e => (string)e["ControllerMethod"] == "Test.Write");
            Assert.Equal("RequestContext: DATABASE not specified", (string)logged["Exception"]);
        }

        /// <summary>
        /// Polls the TESTDB entry of the admin pool view up to 60 times, with no pause, until the
        /// condition holds. Single throws if TESTDB has no pool or more than one. The final
        /// assertion prints the pool JSON when the condition never became true.
        /// </summary>
        protected JToken WaitForPool(Func<JToken, bool> condition)
        {
            JToken pool = null;
            for (int i = 0; i < 60 && (pool == null || !condition(pool)); i++)
                pool = Admin(HttpMethod.Get, "api/admin_pools").Single(p => (string)p["Company"] == "TESTDB");
            Assert.True(condition(pool), pool.ToString());
            return pool;
        }

        [Fact]
        public void Answers_CompressedWhenAsked_AndAsHtmlWhenAsked()
        {
            HttpResponseMessage gzip = Send(HttpMethod.Get, "api/test", null, "Accept-Encoding", "gzip");
            Assert.Equal("gzip", gzip.Content.Headers.ContentEncoding.Single());
            // The answer is decompressed here with GZipStream before comparing.
            using (StreamReader reader = new StreamReader(new GZipStream(gzip.Content.ReadAsStreamAsync().Result, CompressionMode.Decompress)))
                Assert.Equal("\"hello\"", reader.ReadToEnd());

            HttpResponseMessage html = Send(HttpMethod.Get, "api/test", null, "Accept", "text/html");
            Assert.Equal("text/html", html.Content.Headers.ContentType.MediaType);
            // An HTML answer carries the bare text, without the JSON quotes.
            Assert.Equal("hello", html.Text());
        }

        [Fact]
        public void Pages_WelcomeLoginAndAdmin()
        {
            string welcome = Send(HttpMethod.Get, "/").Text();
            Assert.Contains(":" + BrokerFixture.Port + "/", welcome);
            Assert.Contains("/admin/index.html", welcome);

            string login = Send(HttpMethod.Get, "admin/index.html").Text();
            Assert.Contains("BXADMINPWD", login);
            // Without the password, or with a wrong one, admin.html answers with the login page
            // itself.
            Assert.Equal(login, Send(HttpMethod.Get, "admin/admin.html").Text());
            Assert.Equal(login, Http.Send(Http.Client("wrong"), HttpMethod.Get, new Uri(myBase, "admin/admin.html")).Text());
            Assert.Contains("api/admin_status", Http.Send(myAdmin, HttpMethod.Get, new Uri(myBase, "admin/admin.html")).Text());
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "nothing.html").StatusCode);
        }

        [Fact]
        public void RequestLogs_AndStatistics_LeaveAdminCallsOut()
        {
            Send(HttpMethod.Get, "api/test");
            Send(HttpMethod.Get, "api/test/do/fail");
            JToken logs = Admin(HttpMethod.Get, "api/admin_logs?limit=100");
            Assert.Contains(logs, e => (string)e["ControllerMethod"] == "Test.Get");
            // The test's own admin calls must not appear in the log; a null ControllerMethod is
            // read as "".
            Assert.DoesNotContain(logs, e => ((string)e["ControllerMethod"] ?? "").StartsWith("Admin_"));

            JToken statistics = Admin(HttpMethod.Get, "api/admin_statistics");
            JToken failures = statistics.Single(s => (string)s["ControllerMethod"] == "Test.GetFail");
            // The counts add up across all tests on the shared broker, so only lower bounds are
            // asserted.
            Assert.True((int)failures["ErrorCount"] >= 1 && (int)failures["TotalNumberOfCalls"] >= (int)failures["ErrorCount"]);
            Assert.DoesNotContain(statistics, s => ((string)s["ControllerMethod"]).StartsWith("Admin_"));

            string log = File.ReadAllText(Path.Combine(TestConfig.OutDir, "logs", "BxServiceBroker.log"));
            Assert.Contains("AccessLog Page=Test.Get, Uri=/api/test,", log);
            Assert.Contains("ErrorLog Page=/api/test/do/fail", log);
        }

        [Fact]
        public void Discovery_AnswersAPing()
        {
            // Bound to 51299, the port that the ping names as its reply address, so the answer
            // arrives on this socket.
            using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 51299)))
            {
                // A datagram that is no ping is passed over, and the next ping is still answered
                byte[] noPing = Encoding.UTF8.GetBytes("null");
                client.Send(noPing, noPing.Length, new IPEndPoint(IPAddress.Loopback, DiscoveryCommon.ServerUDPPorts[0]));
                byte[] ping = Encoding.UTF8.GetBytes("{\"IPAddress\":\"127.0.0.1\",\"Port\":51299}");
                client.Send(ping, ping.Length, new IPEndPoint(IPAddress.Loopback, DiscoveryCommon.ServerUDPPorts[0]));
                // Receive throws after 10 seconds, so a missing answer fails the test instead of
                // hanging it.
                client.Client.ReceiveTimeout = 10000;
                IPEndPoint from = null;
                DiscoveryCommon.ServiceInfo info = DiscoveryCommon.DeserializeObject<DiscoveryCommon.ServiceInfo>(client.Receive(ref from));
                Assert.Equal(Environment.MachineName, info.ServiceName);
                Assert.Contains(":" + BrokerFixture.Port + "/", info.EndpointHostname);
            }
        }

        [Fact]
        public void Swagger_DocumentsTheWmsPaths_WithHeaders()
        {
            JObject docs = JObject.Parse(Send(HttpMethod.Get, "swagger/docs/v1").Text());
            // Exactly these two paths must be documented, compared after sorting.
            Assert.Equal(new[] { "/api/wms/items/{id}", "/api/wms/ping" }, docs["paths"].Children<JProperty>().Select(p => p.Name).OrderBy(p => p));
            JToken getItem = docs["paths"]["/api/wms/items/{id}"]["get"];
            Assert.Equal("Gets one item", (string)getItem["summary"]);
            // The path parameter comes first, then the Token and Database headers. The ping path
            // lists only Database.
            Assert.Equal(new[] { "id", "Token", "Database" }, getItem["parameters"].Select(p => (string)p["name"]));
            Assert.Equal(new[] { "Database" }, docs["paths"]["/api/wms/ping"]["get"]["parameters"].Select(p => (string)p["name"]));

            HttpResponseMessage ui = Send(HttpMethod.Get, "swagger/ui/index");
            Assert.Equal("text/html", ui.Content.Headers.ContentType.MediaType);
            Assert.Contains("/swagger/docs/v1", ui.Text());
        }

        [Fact]
        public void ModulePackages_InstallAndRemove_AndBadOnesAreRefused()
        {
            // Json.NET sends the byte array as base64. The answer is the module name, taken from
            // the entry "Pkg.webapi.dll".
            string name = (string)Admin(HttpMethod.Post, "api/admin_modules", JsonConvert.SerializeObject(new { InstallerPackageData = Package("Pkg.webapi.dll") }));
            Assert.Equal("Pkg", name);
            Assert.True(File.Exists(Path.Combine(Util.GetCommonApplicationDataPath(@"BX\BX Service Broker\Modules\Pkg", false), "Pkg.webapi.dll")));
            Assert.Contains("Pkg", TestConfig.StoredModules().Split(','));

            // The module is dropped from the stored MODULES list.
            Admin(HttpMethod.Delete, "api/admin_modules/Pkg");
            Assert.DoesNotContain("Pkg", TestConfig.StoredModules().Split(','));

            // Refused packages: in-process, since each POST to Mono's self-host takes long
            Assert.Contains("Cannot determine module name", Refused(Package("readme.txt")));
            Assert.Contains("Invalid entry path", Refused(Package("Evil.webapi.dll", "../../evil.dll")));
            Assert.Contains("Invalid module name", Refused(Package("package.xml")));
        }

        protected static string Refused(byte[] package)
        {
            // Runs the installer inside the test process. Any exception type passes, and its
            // message is returned for matching.
            return Assert.ThrowsAny<Exception>(() => Broker.BxSBModuleInstaller.InstallModule(package)).Message;
        }

        // A module package zip
        protected static byte[] Package(params string[] entries)
        {
            // The stream stays open (leaveOpen true) so its bytes can be read after the archive is
            // disposed. The archive finishes writing the zip only when it is disposed, so ToArray
            // must come after the using block.
            MemoryStream ms = new MemoryStream();
            using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                foreach (string entry in entries)
                {
                    // Every entry holds "data", except package.xml, whose manifest names the
                    // module "../../Escaped".
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                        writer.Write(entry == "package.xml" ? "<Module><ModuleName>../../Escaped</ModuleName></Module>" : "data");
                }
            }
            return ms.ToArray();
        }
    }
}
