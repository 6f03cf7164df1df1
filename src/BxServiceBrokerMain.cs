/*
 * Starts and stops a self-hosted Web API broker. Run reads the shared BrokerConfiguration, builds
 * an HTTP server and, when SSL is enabled, a second HTTPS server, then has a ModuleManager load
 * modules into a Unity container. Both server configurations then get the same kinds of resolver,
 * authentication handler, tracer and action invoker. After module status is checked and the port
 * is probed, Swagger is attached to the HTTP configuration only, the servers are opened, a process
 * monitor thread starts and optional discovery begins. In console mode Run blocks after a
 * self-test; in service mode it returns and Stop must be called separately.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using System.Web.Http.SelfHost;
using Microsoft.Practices.Unity;
using Swashbuckle.Application;
using Swashbuckle.Swagger;

namespace BxServiceBroker
{
    /// <summary>
    /// Keeps the servers, monitor and discovery objects that Run creates so that Stop can close
    /// them later; every one is null until Run reaches the step that creates it.
    /// </summary>
    public class BxServiceBrokerMain
    {
        /// <summary>
        /// Mandatory Cert Hash must match the certificate installed in windows
        /// </summary>
        public const string CERTIFICATE_HASH = "eb6b794050daa97e09fa56f9f6c4b24bc57cefa8";

        private NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Configuration value for path of logs
        /// </summary>
        protected const string DIAGLOGDIR = "Elderix IT\\Service Broker";

        /// <summary>
        /// When true, start failures are rethrown to the caller, Run returns after a successful
        /// start instead of blocking, and the finally block in Run does not call Stop, so the host
        /// must call it.
        /// </summary>
        public bool IsService = false;

        /// <summary>
        /// Filled from the module manager after Initialize and searched in order by
        /// CurrentDomain_AssemblyResolve, which appends the file name directly, so each entry must
        /// already end with a path separator.
        /// </summary>
        protected List<string> myAssemblyDirectories;

        protected HttpSelfHostServer myServer = null;
        /// <summary>
        /// Stays null unless SSLEnable is set; Stop relies on that null check.
        /// </summary>
        protected HttpSelfHostServer myServerSSL = null;

        protected BxServiceBroker.ControllerProcessMonitor myProcessMonitor;

        protected DiscoveryServer myDiscoveryServer;

        public BxServiceBrokerMain()
        { }

        /// <summary>
        /// Both servers share this setup. The buffer and message size limits are raised to
        /// Int32.MaxValue so that large bodies are not rejected by size, and one conventional
        /// route is mapped: api/orders and api/orders/5 both match, with id optional.
        /// </summary>
        protected HttpSelfHostConfiguration CreateSelfHostConfig(Uri address)
        {
            HttpSelfHostConfiguration config = new CustomHttpSelfHostConfiguration(address);

            config.MaxBufferSize = Int32.MaxValue;
            config.MaxReceivedMessageSize = Int32.MaxValue;

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
            return config;

        }
        /// <summary>
        /// Command-line overrides whose defaults mean no override: Run ignores null strings and a
        /// ForcePort of zero or less.
        /// </summary>
        public class RunParameters
        {
            public bool OnlyLoadSpecified = false;
            public string ModulesToLoad;
            public int ForcePort = 0;
            public string Database = null;
        }

        public void Run()
        {
            Run(new RunParameters());
        }

        /// <summary>
        /// Later steps read state set by earlier ones: overrides go into the shared configuration
        /// before it is logged or used, module assemblies must be loaded before the resolver and
        /// Swagger are set up, and handlers are configured before the servers open.
        /// </summary>
        public void Run(RunParameters runParams)
        {
            try
            {
                try
                {
                    AssemblyRedirectForCrystalLoad.SetupResolver();
                    // Makes NLog failures throw, so that they reach the outer catch like any other
                    // start failure.
                    NLog.LogManager.ThrowExceptions = true;

                    Logger.Info("Starting BxServiceBroker");
                    if (IsService) Logger.Info("Service mode");

                    // Writes each file target's path at startup so that the log location can be
                    // found.
                    foreach (NLog.Targets.Target target in Logger.Factory.Configuration.AllTargets)
                    {
                        if (target is NLog.Targets.FileTarget)
                        {
                            Logger.Info(" Log: {0} -> {1}", target.Name, ((NLog.Targets.FileTarget)target).FileName);
                        }
                    }

                    string logpath = BxServiceLib.Base.Util.GetCommonApplicationDataPath(DIAGLOGDIR, true);

                    // Publishes the diagnostic log directory as a process environment variable,
                    // which code in this process and its child processes can read.
                    Environment.SetEnvironmentVariable("BXSBDIAGLOG", logpath);

                    BrokerConfiguration.RegisterConfigurationDefinition();

                    // When enabled, Debug.WriteLine output is routed into NLog at Debug level.
                    if (BrokerConfiguration.Me.DebugWritelineLogging)
                    {
                        Debug.Listeners.Add(new NLog.NLogTraceListener() { Name = "DebugWriteline", DefaultLogLevel = NLog.LogLevel.Debug });
                    }

                    BxLibCore.BxCoreUtility.UseDebugWriteLine = BrokerConfiguration.Me.DebugWritelineLogging;

                    // Overrides change the shared configuration in place, so LogConfigurations and
                    // the module manager already see the overridden module list, port and
                    // database.
                    if (runParams.ModulesToLoad != null)
                    {
                        Logger.Info("CommandLine override of modules: " + runParams.ModulesToLoad);
                        BrokerConfiguration.Me.OverrideModules(runParams.ModulesToLoad);
                    }

                    if (runParams.ForcePort > 0)
                    {
                        Logger.Info("CommandLine Port number override: " + runParams.ForcePort);
                        BrokerConfiguration.Me.SetForcePort(runParams.ForcePort);
                    }

                    if (runParams.Database != null)
                    {
                        Logger.Info("CommandLine override of database: " + runParams.Database);
                        BrokerConfiguration.Me.OverrideDatabase(runParams.Database);
                        // No databases left after the override means the given name matched none;
                        // this is only logged and start continues.
                        if (BrokerConfiguration.Me.ServiceConfiguration.DatabaseConfig.Databases.Count == 0)
                        {
                            Logger.Info("Database not found: " + runParams.Database);
                        }
                    }

                    bool sslEnabled = BrokerConfiguration.Me.SSLEnable;

                    LogConfigurations();

                    HttpSelfHostConfiguration httpconfig = CreateSelfHostConfig(BrokerConfiguration.Me.BaseAddress);
                    HttpSelfHostConfiguration httpSslconfig = null;
                    
                    // Constructed now but opened only after all handlers and Swagger are
                    // configured.
                    myServer = new HttpSelfHostServer(httpconfig);
                    if (sslEnabled)
                    {
                        httpSslconfig = CreateSelfHostConfig(BrokerConfiguration.Me.BaseAddressSSL);
                        myServerSSL = new HttpSelfHostServer(httpSslconfig);
                    }
                    ModuleManager modMan = new ModuleManager();
                    // Times startup from here until just before the monitor thread starts.
                    modMan.Stopwatch = Stopwatch.StartNew();
                    modMan.LogInputOutputData = BrokerConfiguration.Me.LogCommunicationDataDetails;
                    modMan.SystemNumber = BrokerConfiguration.Me.SystemNumber;
                    modMan.InstallationNumber = BrokerConfiguration.Me.InstallationNumber;

                    // One container serves both configurations, and the registered instances are
                    // singletons, so every resolve returns the same RequestLogger and module
                    // manager.
                    var unity = new Microsoft.Practices.Unity.UnityContainer();
                    unity.RegisterInstance<RequestLogger>(new RequestLogger());

                    unity.RegisterInstance<BxServiceBrokerWebAPIBase.IModuleManager>(modMan);
                    Console.WriteLine("Initialize");
                    // Loads the modules; the assembly list and the directories read next come from
                    // this call.
                    modMan.Initialize(unity, BrokerConfiguration.Me.ServiceConfiguration, BrokerConfiguration.Me.ServiceEntry, runParams.ForcePort);

                    myAssemblyDirectories = modMan.GetAssemblyDirectories();
                    // Hooked only after the directories are known, because the resolve handler
                    // iterates myAssemblyDirectories.
                    AppDomain.CurrentDomain.AssemblyLoad += CurrentDomain_AssemblyLoad;
                    AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

                    // A module whose RunStatus is anything but exactly "OK" aborts the start: in
                    // service mode the exception is rethrown by the outer catch, and in console
                    // mode Run returns, with Stop still run by the finally block.
                    if (BrokerConfiguration.Me.ExitIfAnyModuleLoadingFails)
                    {
                        foreach (BxServiceBroker.Admin.Data.ModuleInfo module in modMan.GetStatusInfo().Modules)
                        {
                            if (module.RunStatus != "OK")
                            {
                                String msg = module.ModuleName + " init fail: " + module.RunStatus + "\nService stops.";
                                Logger.Error(msg);
                                Console.WriteLine(msg);
                                EventLog.WriteEntry("BxServiceBroker", msg, EventLogEntryType.Error);
                                if (IsService)
                                    throw new Exception(msg);
                                return;
                            }
                        }
                    }

                    Console.WriteLine("SetServices");
                    // Only the HTTP configuration's services are passed here.
                    modMan.SetServices(httpconfig.Services);

                    InitializeConfigServicesHandlers(httpconfig, modMan, unity);
                    if (sslEnabled) InitializeConfigServicesHandlers(httpSslconfig, modMan, unity);

                    // The servers are not open yet, so a response on the base address comes from
                    // another process. Console mode shows a message box and returns; service mode
                    // only logs and goes on to open.
                    if (CheckIfPortIsOccupied(BrokerConfiguration.Me.BaseAddress))
                    {
                        Logger.Error("Port is occupied, cannot start " + BrokerConfiguration.Me.BaseAddress + "  maybe already running, as a service?");
                        if (!IsService)
                        {
                            System.Windows.Forms.MessageBox.Show("BxServiceManager port is occupied, maybe already running, as a service?");
                            return;
                        }
                    }

                    // Attribute routes and Swagger are added to the HTTP configuration only, so
                    // documentation is served over the plain address.
                    httpconfig.MapHttpAttributeRoutes();
                    httpconfig.EnableSwagger(c =>
                    {
                        c.SingleApiVersion("v1", "Fensanix Service Broker");
                        // When two actions map to the same path and method, the first description
                        // is used instead of Swagger failing.
                        c.ResolveConflictingActions(apiDescriptions => apiDescriptions.First());
                        c.OperationFilter<RequiredHeaderParameter>();
                        c.DocumentFilter<HideDocumentsFilter>();
                        c.SchemaFilter<HideDocumentsFilter>();
                        // Square brackets in schema ids become underscores; for example, an id
                        // List[Item] becomes List_Item_.
                        c.SchemaId(r => r.FriendlyId().ToString().Replace("[", "_").Replace("]", "_"));

                        foreach (System.Reflection.Assembly asm in modMan.Assemblies)
                        {
                            // XML documentation is picked up only when a file of the same name
                            // sits next to the module assembly; missing files are skipped.
                            string path = asm.Location.Replace(".dll", ".xml");
                            if (File.Exists(path))
                            {
                                c.IncludeXmlComments(path);
                            }
                        }
                    }).EnableSwaggerUi();

                    Logger.Info("Starting listen...");
                    Console.WriteLine("server.OpenAsync().Wait()");

                    // Wait blocks until the server listens; a failure to open goes to the outer
                    // catch.
                    myServer.OpenAsync().Wait();
                    if (sslEnabled)
                        myServerSSL.OpenAsync().Wait();

                    myProcessMonitor = new ControllerProcessMonitor(modMan);

                    Console.WriteLine("before Thread start");

                    // The monitor runs on its own thread and is asked to end through RequestStop
                    // in Stop.
                    Thread th = new System.Threading.Thread(myProcessMonitor.Run);
                    modMan.Stopwatch.Stop();
                    th.Start();

                    Console.WriteLine("Listening on " + BrokerConfiguration.Me.BaseAddress);
                    Logger.Info("Listening on " + BrokerConfiguration.Me.BaseAddress);
                    if (sslEnabled)
                    {
                        Console.WriteLine("Listening on " + BrokerConfiguration.Me.BaseAddressSSL);
                        Logger.Info("Listening on " + BrokerConfiguration.Me.BaseAddressSSL);
                    }
                    // The welcome page addresses are built from the HTTP port and the SSL flag.
                    BasicAuthenticationMessageHandler.ServerAddressesForWelcomePage =
                    DiscoveryServer.GetLocalAddressesAndNames(BrokerConfiguration.Me.BaseAddress.Port, sslEnabled);

                    myDiscoveryServer = null;
                    // A discovery failure is only a warning; the broker keeps serving, and Stop
                    // skips discovery while it is null.
                    try
                    {
                        if (BrokerConfiguration.Me.DiscoveryService)
                        {
                            myDiscoveryServer = new DiscoveryServer(Environment.MachineName, BrokerConfiguration.Me.BaseAddress.Port, false);
                            Logger.Info("Started discovery service");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Cannot start discovery " + ex);
                    }

                    // Called last, once the servers are listening and discovery has been
                    // attempted.
                    modMan.BrokerReady(unity);

                    // In console mode a self-test is run against the base address and its errors
                    // are only printed; the endless sleep then keeps Run from returning, so the
                    // process must be ended from outside.
                    if (!IsService)
                    {
                        try
                        {
                            BxServiceBrokerTest.BrokerTest bt = new BxServiceBrokerTest.BrokerTest();
                            bt.Test(BrokerConfiguration.Me.BaseAddress);
                        }
                        catch (Exception ex) { Console.WriteLine("Test Error: " + ex); }


                        while (true)
                        {
                            System.Threading.Thread.Sleep(60000);
                        }
                    }


                }
                catch (Exception ex)
                {
                    // In service mode the error is logged and rethrown to the host; in console
                    // mode the output waits for ENTER so that the message stays visible before
                    // Stop runs.
                    if (IsService)
                    {
                        if (Logger != null) Logger.Error("Cannot start: " + ex);
                        throw ex;
                    }
                    Logger.Error("Could not start server: {0}", ex.ToString());
                    Console.WriteLine("Error: " + ex.Message);
                    Console.WriteLine("Could not start server: {0}", ex.ToString());
                    Console.WriteLine("Hit ENTER to exit...");
                    Console.ReadLine();
                }
            }
            finally 
            {
                // Only console mode stops the servers here; a service keeps them running after Run
                // returns.
                if (!IsService) Stop();
            }

            // In service mode these lines run right after a successful start, so there the load
            // handler is active only during startup; the resolve handler stays for the module
            // dependencies that requests load later.
            AppDomain.CurrentDomain.AssemblyLoad -= CurrentDomain_AssemblyLoad;
            if (!IsService) AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
            Logger.Info("Run() done");
        }

        /// <summary>
        /// Logs the effective configuration, already including the command-line overrides, then the
        /// service entry and the database list.
        /// </summary>
        private void LogConfigurations()
        {

            Logger.Info(string.Empty);
            Logger.Info("BaseAddress: " + BrokerConfiguration.Me.BaseAddress);
            Logger.Info("BaseAddressSSL: " + BrokerConfiguration.Me.BaseAddressSSL);
            Logger.Info("DebugWritelineLogging: " + BrokerConfiguration.Me.DebugWritelineLogging);
            Logger.Info("DiscoveryService: " + BrokerConfiguration.Me.DiscoveryService);
            Logger.Info("ExitIfAnyModuleLoadingFails: " + BrokerConfiguration.Me.ExitIfAnyModuleLoadingFails);
            Logger.Info("KillTimeSeconds: " + BrokerConfiguration.Me.KillTimeSeconds);
            Logger.Info("KillLongTimeSeconds: " + BrokerConfiguration.Me.KillLongTimeSeconds);
            Logger.Info("LogCommunicationDataDetails: " + BrokerConfiguration.Me.LogCommunicationDataDetails);
            Logger.Info("ConcurrentTasks: " + BrokerConfiguration.Me.ConcurrentTasks);
            Logger.Info("ModuleList: " + String.Join(", ", BrokerConfiguration.Me.ModuleList));
            Logger.Info("SSLEnable: " + BrokerConfiguration.Me.SSLEnable);
            Logger.Info("Installation Number: " + BrokerConfiguration.Me.InstallationNumber);
            Logger.Info("System Number: " + BrokerConfiguration.Me.SystemNumber);
            Logger.Info("WMS installation location: " + BrokerConfiguration.Me.WMSInstallationLocation);
            Logger.Info(string.Empty);

            LogServiceEntry();
            Logger.Info(string.Empty);
            LogServiceConfigurationServiceConfig();
        }

        private void LogServiceConfigurationServiceConfig()
        {

            Logger.Info("ServiceConfiguration Databases");
            foreach (BxServiceLib.Configuration.DatabaseEntry database in BrokerConfiguration.Me.ServiceConfiguration.DatabaseConfig.Databases)
            {
                // Placeholders are not in argument order: a line shows company, (database name),
                // L:language, S:server:port, SQL version, then the SAP and SQL users.
                Logger.Info(
                    string.Format("    {0} ({2}) L:{3} S:{1}:{4} {7} SAPUser:{5} SQLUser:{6}",
                    database.CompanyName,
                    database.Server,
                    database.DatabaseName,
                    database.Language,
                    database.Port,
                    database.SAPUsername,
                    database.SQLUser,
                    database.SQLVersion
                    ));
            }
        }

        private void LogServiceEntry()
        {

            Logger.Info("\tDatabases: " + string.Join(", ", BrokerConfiguration.Me.ServiceEntry.Databases));


            // Builds one Name=Value line per parameter; parameters A=1 and B=2 give "A=1",
            // newline, "B=2", newline, and an empty list gives an empty string.
            string parameters = BrokerConfiguration.Me.ServiceEntry.Parameters.Aggregate(string.Empty, (sRes, p) =>
            {
                sRes = sRes + p.Name + "=" + p.Value + Environment.NewLine;
                return sRes;
            });

            Logger.Info("\tParameters: " + Environment.NewLine + parameters);

        }

        /// <summary>
        /// Called once per server configuration. The container and module manager are shared, but
        /// each call creates its own resolver, handler, tracer and invoker instances, with kill
        /// times and concurrency taken from the configuration.
        /// </summary>
        private static void InitializeConfigServicesHandlers(HttpSelfHostConfiguration config, ModuleManager modMan, Microsoft.Practices.Unity.UnityContainer unity)
        {
            // Controllers are discovered only in the module assemblies given to this resolver.
            CustomAssembliesResolver cr = new CustomAssembliesResolver(modMan.Assemblies);
            config.Services.Replace(typeof(IAssembliesResolver), cr);

            config.DependencyResolver = new IoCContainer(unity);

            config.Formatters.Add(new HTMLFormatter());

            config.MessageHandlers.Add(new BasicAuthenticationMessageHandler(unity));
            config.Services.Replace(typeof(System.Web.Http.Tracing.ITraceWriter), new SimpleTracer());
            config.Services.Replace(typeof(IHttpActionInvoker), new MyApiControllerActionInvoker(modMan, BrokerConfiguration.Me.KillTimeSeconds, BrokerConfiguration.Me.KillLongTimeSeconds, BrokerConfiguration.Me.ConcurrentTasks));
            config.Services.Replace(typeof(System.Web.Http.Description.IDocumentationProvider), new BxServiceBroker.AttributedDocumentationProvider());
        }

        /// <summary>
        /// Returns true only when HttpGet returns without throwing, and the response body is
        /// ignored; every exception counts as a free port.
        /// </summary>
        public bool CheckIfPortIsOccupied(Uri uri)
        {
            try
            {
                BxServiceLib.Base.RESTLib.HttpGet(uri.AbsoluteUri, false, null, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private string GetAssemblyShortName(System.Reflection.Assembly assembly)
        {
            return assembly.FullName.Substring(0, assembly.FullName.IndexOf(",", assembly.FullName.IndexOf(",") + 1));
        }

        private void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            string msg = "Assembly loaded: " + GetAssemblyShortName(args.LoadedAssembly);
            // Falls back to the console while Logger is null.
            if (Logger != null) Logger.Info(msg);
            else Console.WriteLine("   - " + msg);
        }

        /// <summary>
        /// The monitor is told to stop before the servers close, Wait blocks until each server has
        /// closed, and the null checks let this run after a partial start.
        /// </summary>
        public void Stop()
        {
            if (myProcessMonitor != null)
                myProcessMonitor.RequestStop();

            if (myServer != null)
            {
                myServer.CloseAsync().Wait();
            }
            if (myServerSSL != null)
            {
                myServerSSL.CloseAsync().Wait();
            }
            if (myDiscoveryServer != null) myDiscoveryServer.Close();
        }

        /*
         * Resolve dynamically load of modules from configuration  
         * */
        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Requests with no requesting assembly are left to the default probing.
            if (args.RequestingAssembly == null) return null;

            // Candidates are compared with the version named in the request.
            Version requestedAssemblyVersion = new AssemblyName(args.Name).Version;

            string modpath = "";

            //-- Find fullname from main app domain, to search byte name version locations
            Assembly myasm = Assembly.GetExecutingAssembly();
            // Only names that this executable references are searched; for any other name no path
            // is set and null is returned.
            var names = myasm.GetReferencedAssemblies();
            foreach (var nm in names)
            {
                // Compares simple names, the text before the first comma.
                if (nm.FullName.Substring(0, nm.FullName.IndexOf(",")) == args.Name.Substring(0, args.Name.IndexOf(",")))
                {
                    // Each directory is tried in turn. A .dll with an equal version ends the
                    // search; otherwise the .exe is tried, and any existing .exe ends the search
                    // whatever its version. With neither, the search moves on and modpath keeps
                    // the last .exe path tried, which does not exist.
                    foreach (var dir in myAssemblyDirectories)
                    {
                        modpath = dir + args.Name.Substring(0, args.Name.IndexOf(",")) + ".dll";
                        if (File.Exists(modpath))
                        {
                            Version v1 = AssemblyName.GetAssemblyName(modpath).Version;
                            if (v1.CompareTo(requestedAssemblyVersion) == 0)
                            {
                                break;
                            }
                        }
                        modpath = dir + args.Name.Substring(0, args.Name.IndexOf(",")) + ".exe";
                        if (File.Exists(modpath))
                        {
                            Version v1 = AssemblyName.GetAssemblyName(modpath).Version;
                            if (v1.CompareTo(requestedAssemblyVersion) == 0)
                            {
                                break;
                            }
                            break;
                        }

                    }
                    // Only the first matching reference is examined.
                    break;
                }
            }
            // The log message names the requesting assembly and the chosen path.
            string msg = String.Format("Try to load assembly {0} from {1}", GetAssemblyShortName(args.RequestingAssembly), modpath);
            if (Logger != null) Logger.Info(msg);
            else Console.WriteLine("   - " + msg);
            if (!File.Exists(modpath)) return null;
            // Loaded by path, so the assembly comes from the module directory rather than the
            // application base.
            return Assembly.LoadFrom(modpath);
        }
    }
}
