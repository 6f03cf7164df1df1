/*
 * Tests broker classes inside the test process, without HTTP: the stored configuration rules, the
 * process monitor's runaway, token and Run checks, the XML pager handler, ThreadSafeList and the
 * assemblies resolver. ControllerProcessMonitorTests reach protected members through small
 * subclasses and fill ModuleManager's public state by hand. StoredConfigurationTests change the
 * real configuration file. xUnit creates a new instance for each test and disposes it afterwards,
 * so each test sees the file restored to how it was before.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Dispatcher;
using BxLibCore;
using BxServiceLib.Configuration;
using Microsoft.Practices.Unity;
using Xunit;

namespace BxServiceBroker.Tests
{
    // Rules of the stored configuration file; each test puts the file back as it found it.
    public class StoredConfigurationTests : IDisposable
    {
        private static readonly string myPath = BxServiceConfigurationManager.ConfigurationFilePath;
        /// <summary>
        /// Read when the instance is built, that is before each test. It is null when no file
        /// existed, and Dispose then deletes the file again.
        /// </summary>
        private readonly byte[] myBackup = File.Exists(myPath) ? File.ReadAllBytes(myPath) : null;

        public void Dispose()
        {
            if (myBackup == null)
            {
                File.Delete(myPath);
            }
            else
            {
                File.WriteAllBytes(myPath, myBackup);
            }
        }

        /// <summary>
        /// A fresh manager loaded from disk shows what was actually saved, not what is held in
        /// memory.
        /// </summary>
        private static BxServiceConfigurationManager Stored()
        {
            BxServiceConfigurationManager conf = new BxServiceConfigurationManager();
            conf.Load();
            return conf;
        }

        private static ServiceEntry Entry(BxServiceConfigurationManager conf)
        {
            return conf.GetConfigurationForService(BrokerConfiguration.BXSERVICEID);
        }

        /// <summary>
        /// Deleting first makes registration write every default from scratch.
        /// </summary>
        private static void WriteDefaults()
        {
            File.Delete(myPath);
            BrokerConfiguration.RegisterConfigurationDefinition();
        }

        [Fact]
        public void RegisterConfigurationDefinitionWritesDefaultsThenAddsMissingParametersKeepingValues()
        {
            WriteDefaults();
            BxServiceConfigurationManager conf = Stored();
            ServiceEntry entry = Entry(conf);
            Assert.NotNull(entry);
            Assert.Equal("50231", entry.GetParameter("PORT"));
            Assert.Equal("true", entry.GetParameter("EXITIFANYMODULELOADINGFAILS"));
            Assert.Equal("0", entry.GetParameter("CONCURRENTTASKS"));
            Assert.Equal("false", entry.GetParameter("LOGCOMMDATA"));

            // PORT is changed and LOGCOMMDATA removed. The second registration must keep 50300,
            // re-add LOGCOMMDATA with its default "false" and not add a second entry.
            entry.Parameters.Find(p => p.Name == "PORT").Value = "50300";
            entry.Parameters.RemoveAll(p => p.Name == "LOGCOMMDATA");
            conf.Save();
            BrokerConfiguration.RegisterConfigurationDefinition();

            conf = Stored();
            Assert.Single(conf.ServiceConfig.Services, s => s.ID == BrokerConfiguration.BXSERVICEID);
            Assert.Equal("50300", Entry(conf).GetParameter("PORT"));
            Assert.Equal("false", Entry(conf).GetParameter("LOGCOMMDATA"));
        }

        [Fact]
        public void LoadedConfigurationOverridesDatabaseRegistersModulesAndReadsFalseFlags()
        {
            WriteDefaults();
            BxServiceConfigurationManager conf = Stored();
            ServiceEntry entry = Entry(conf);
            entry.Parameters.Find(p => p.Name == "DISCOVERY").Value = "false";
            entry.Parameters.Find(p => p.Name == "MODULES").Value = "Other.dll";
            entry.Databases = new List<string> { "TESTDB", "OTHERDB" };
            conf.DatabaseConfig.Databases.Add(new DatabaseEntry { DatabaseName = "TESTDB", Active = true });
            conf.DatabaseConfig.Databases.Add(new DatabaseEntry { DatabaseName = "OTHERDB", Active = true });
            conf.Save();

            BrokerConfiguration broker = new BrokerConfiguration();
            Assert.False(broker.DiscoveryService);
            // The override limits the service to TESTDB in memory. The stored file still holds
            // both databases afterwards.
            broker.OverrideDatabase("TESTDB");
            Assert.Equal(new[] { "TESTDB" }, broker.ServiceConfiguration.GetDatabasesForService(BrokerConfiguration.BXSERVICEID).Select(d => d.DatabaseName));

            broker.RegisterInstalledModule("Pkg");
            // Registering appends ",Pkg" to the stored MODULES value; unregistering removes it
            // again.
            Assert.Equal("Other.dll,Pkg", Entry(Stored()).GetParameter("MODULES"));
            Assert.Equal(2, Stored().DatabaseConfig.Databases.Count);
            broker.UnregisterInstalledModule("Pkg");
            Assert.Equal("Other.dll", Entry(Stored()).GetParameter("MODULES"));
        }

        [Fact]
        public void CheckPasswordComparesWithStoredAdminPassword()
        {
            WriteDefaults();
            BxServiceConfigurationManager conf = Stored();
            // ModuleManager.Initialize is given a container that already holds a RequestLogger.
            UnityContainer unity = new UnityContainer();
            unity.RegisterInstance(new RequestLogger());
            ModuleManager modMan = new ModuleManager();
            modMan.Initialize(unity, conf, Entry(conf), 0);
            // CheckPassword takes the base64 of the UTF-8 password.
            Func<string, string> b64 = s => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

            List<ParameterEntry> globals = conf.ServiceConfig.GlobalParameters;
            globals.RemoveAll(p => p.Name == "ADMINPWD");
            // With no ADMINPWD stored, an empty password is accepted; once one is stored, the
            // empty one is refused.
            Assert.True(modMan.CheckPassword(""));

            ParameterEntry pwd = new ParameterEntry { Name = "ADMINPWD", Value = "secret" };
            globals.Add(pwd);
            Assert.True(modMan.CheckPassword(b64("secret")));
            Assert.False(modMan.CheckPassword(b64("wrong")));
            Assert.False(modMan.CheckPassword(""));

            // With this stored value, neither the part after "*ENC*" nor the whole stored text is
            // accepted.
            pwd.Value = "*ENC*xyz";
            Assert.False(modMan.CheckPassword(b64("xyz")));
            Assert.False(modMan.CheckPassword(b64("*ENC*xyz")));
        }
    }

    /// <summary>
    /// Records the company each method is called with, so the Run test can check that both were
    /// called for TESTDB. The licence answer gives module "LIC" a maximum of 3.
    /// </summary>
    public class LicenceHandlerForTest
    {
        public string Company;

        public Dictionary<string, int> GetMaxConcurrentConnectionsWithSystemId(string company, string installationNumber, string systemNumber)
        {
            Company = company;
            return new Dictionary<string, int> { { "LIC", 3 } };
        }

        public string FeedbackCompany;

        public DateTime SendFeedbackDataFromDatabaseAndDeleteRecords(string company)
        {
            FeedbackCompany = company;
            return DateTime.Now;
        }
    }

    public class ControllerProcessMonitorTests
    {
        /// <summary>
        /// Opens the monitor's protected checks so each can be run once, without the Run loop.
        /// </summary>
        private class MonitorProbe : ControllerProcessMonitor
        {
            public MonitorProbe(ModuleManager modMan) : base(modMan)
            {
            }

            public void CheckTokens()
            {
                CheckAccessTokens();
            }

            public void CheckRunaways()
            {
                CheckRunawayProcessesAndKill();
            }
        }

        /// <summary>
        /// Adds entries straight into the protected running-task table.
        /// </summary>
        private class RunningTasks : ModuleManager
        {
            public void Add(Admin.Data.ActionTaskInfo ti)
            {
                myRunningTasks.Add(ti.ID, ti);
            }
        }

        [Fact]
        public void RunawayTaskIsKilled_OnlyAfterItsMaxDuration()
        {
            string ended = null;
            // ended becomes "killed" only if the 30-second sleep is interrupted, which is how the
            // test sees the kill.
            Thread thread = new Thread(() =>
            {
                try { Thread.Sleep(30000); ended = "slept"; }
                catch (ThreadInterruptedException) { ended = "killed"; }
            });
            thread.Start();
            RunningTasks modMan = new RunningTasks();
            // Started now with a 60-second limit, so the first check leaves the thread alive.
            Admin.Data.ActionTaskInfo young = new Admin.Data.ActionTaskInfo() { ID = "1", Start = DateTimeOffset.Now, TaskMaxDuration = 60 };
            young.SetThread(thread);
            modMan.Add(young);

            new MonitorProbe(modMan).CheckRunaways();
            Assert.True(thread.IsAlive);

            // Started 5 seconds ago with a 4-second limit, so it is 1 second over. It shares the
            // same thread, which must end within the 5-second Join.
            Admin.Data.ActionTaskInfo runaway = new Admin.Data.ActionTaskInfo() { ID = "2", Start = DateTimeOffset.Now.AddSeconds(-5), TaskMaxDuration = 4, RequestUri = "/api/x" };
            runaway.SetThread(thread);
            modMan.Add(runaway);
            new MonitorProbe(modMan).CheckRunaways();
            Assert.True(thread.Join(5000));
            Assert.Equal("killed", ended);
        }

        [Fact]
        public void IdleAccessTokensAreDropped()
        {
            ModuleManager modMan = new ModuleManager();
            ModuleManager.AccessTokenContainer container = new ModuleManager.AccessTokenContainer { company = "TESTDB", licenseModule = "LIC", maxConcurrentConnection = 5 };
            // Idle 6 minutes against none for "fresh". Only "fresh" may remain, so the idle limit
            // lies between those two.
            container.connections["old"] = new ModuleManager.AccessTokenEntry { accessToken = "old", lastAccess = DateTimeOffset.Now.AddMinutes(-6) };
            container.connections["fresh"] = new ModuleManager.AccessTokenEntry { accessToken = "fresh", lastAccess = DateTimeOffset.Now };
            modMan.AccessTokens["TESTDB"] = new Dictionary<string, ModuleManager.AccessTokenContainer> { { "LIC", container } };

            new MonitorProbe(modMan).CheckTokens();

            Assert.Equal(new[] { "fresh" }, modMan.AccessTokens["TESTDB"]["LIC"].connections.Keys);
        }

        [Fact]
        public void RunCallsTokenUpdatesFeedbackAndDueLicenceRefresh_AndStopsOnRequest()
        {
            ModuleManager modMan = new ModuleManager();
            // Set here before Run starts the monitor thread.
            modMan.Stopwatch = Stopwatch.StartNew();
            ManualResetEvent called = new ManualResetEvent(false);
            modMan.WebApiTokenUpdateCalls.Add(() => called.Set());
            LicenceHandlerForTest handler = new LicenceHandlerForTest();
            Type type = typeof(LicenceHandlerForTest);
            modMan.LicenceHandlerTypesAndClasses[type] = handler;
            modMan.LicenseCheckTimings["TESTDB"] = new BxDictionary<Type, Tuple<DateTime, TimeSpan>>();
            // The last check is a day old, so the licence refresh is due on the first pass.
            modMan.LicenseCheckTimings["TESTDB"][type] = Tuple.Create(DateTime.Now.AddDays(-1), modMan.LicenceCheckInterval);
            // Only an "OLD" container exists. After Run, a "LIC" container with the handler's
            // maximum of 3 is expected.
            modMan.AccessTokens["TESTDB"] = new Dictionary<string, ModuleManager.AccessTokenContainer> { { "OLD", new ModuleManager.AccessTokenContainer() } };
            modMan.LastFeedbackType = type;
            modMan.LastFeedbackClass = handler;
            // MinValue makes the feedback due at once.
            modMan.LastFeedbackActivation["TESTDB"] = Tuple.Create(DateTime.MinValue, new BxTime(0));

            ControllerProcessMonitor monitor = new ControllerProcessMonitor(modMan);
            Thread thread = new Thread(monitor.Run) { IsBackground = true };
            thread.Start();
            // Waits up to 10 seconds for the token update action, then asks the monitor to stop.
            // The results are read only after Join, once the monitor thread has ended.
            bool wasCalled = called.WaitOne(10000);
            monitor.RequestStop();
            Assert.True(thread.Join(15000), "Run did not end after RequestStop");
            Assert.True(wasCalled, "the token update action was not called");

            Assert.Equal("TESTDB", handler.Company);
            Assert.Equal("TESTDB", handler.FeedbackCompany);
            Assert.True(DateTime.Now - modMan.LastFeedbackActivation["TESTDB"].Item1 < TimeSpan.FromMinutes(1));
            Assert.Equal(3, modMan.AccessTokens["TESTDB"]["LIC"].maxConcurrentConnection);
            Assert.True(DateTime.Now - modMan.LicenseCheckTimings["TESTDB"][type].Item1 < TimeSpan.FromMinutes(1));
        }
    }

    public class MessagePiecesTests
    {
        // "<a/>", or no content for a request to /empty
        private class FixedAnswer : HttpMessageHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                if (request.RequestUri.AbsolutePath == "/empty")
                    return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NoContent));
                return Task.FromResult(new HttpResponseMessage { Content = new StringContent("<a/>") });
            }
        }

        private class UnloadedAssembly : Assembly
        {
        }

        [Fact]
        public void AppendPagerHandlerPrefixesXmlDeclarationAndAnswersXml()
        {
            // The pager handler wraps FixedAnswer, so its answer comes from there.
            using (HttpMessageInvoker invoker = new HttpMessageInvoker(new AppendPagerHandler { InnerHandler = new FixedAnswer() }))
            {
                HttpResponseMessage response = invoker.SendAsync(new HttpRequestMessage(HttpMethod.Get, "http://localhost/x"), CancellationToken.None).Result;
                Assert.Equal("text/xml", response.Content.Headers.ContentType.MediaType);
                // The declaration is prefixed to the body exactly, and the content type becomes
                // text/xml.
                Assert.Equal("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\" ?><a/>", response.Content.ReadAsStringAsync().Result);

                HttpResponseMessage empty = invoker.SendAsync(new HttpRequestMessage(HttpMethod.Get, "http://localhost/empty"), CancellationToken.None).Result;
                // An answer with no content passes through as 204.
                Assert.Equal(HttpStatusCode.NoContent, empty.StatusCode);
            }
        }

        [Fact]
        public void ThreadSafeListKeepsEveryConcurrentChange()
        {
            ThreadSafeList<int> list = new ThreadSafeList<int>();
            // Four threads each add 20000 values, t*100000 + i, so 80000 values in all and no two
            // equal.
            Parallel.For(0, 4, t =>
            {
                for (int i = 0; i < 20000; i++)
                {
                    list.Add(t * 100000 + i);
                }
            });
            // Each thread removes its first 10000 values, which leaves 80000 − 40000 = 40000.
            Parallel.For(0, 4, t =>
            {
                for (int i = 0; i < 10000; i++)
                {
                    list.Remove(t * 100000 + i);
                }
            });
            Assert.Equal(40000, list.Count);
            // 9999 is thread 0's value for i = 9999, which was removed. 310000 is thread 3's value
            // for i = 10000, which was kept.
            Assert.False(list.Contains(9999));
            Assert.True(list.Contains(310000));
        }

        [Fact]
        public void AssembliesResolverHoldsEachGivenAssemblyOnce()
        {
            Assembly loaded = typeof(MessagePiecesTests).Assembly;
            // A bare Assembly subclass instance, compared only by reference.
            Assembly unloaded = new UnloadedAssembly();
            // Looked up by name and created through Activator, with the assembly list passed to
            // its constructor.
            Type resolverType = typeof(ModuleManager).Assembly.GetType("BxServiceBroker.CustomAssembliesResolver");
            // Each assembly is given twice, and the resolver must hold each of them once.
            List<Assembly> given = new List<Assembly> { loaded, unloaded, unloaded, loaded };
            IAssembliesResolver resolver = (IAssembliesResolver)Activator.CreateInstance(resolverType, given);

            ICollection<Assembly> assemblies = resolver.GetAssemblies();
            Assert.Single(assemblies, a => a == loaded);
            Assert.Single(assemblies, a => a == unloaded);
        }
    }
}
