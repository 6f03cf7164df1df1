/*
 * Loads the module assemblies named in the broker configuration and wires them into the broker by
 * reflection. It also tracks running tasks, request statistics and licensed client connections per
 * company. Initialize must run first. It builds one pool, one access-token map and one
 * feedback-timing slot per configured database, then loads each module file and hands it to
 * InitializeModule. InitializeModule creates the module's types, calls their optional hook methods
 * by name and fills the per-company license containers from the limits they return. At run time,
 * myTaskLock guards the running-task map, pool reads and statistics, while myAccessTokenLock
 * guards the license containers that CheckLicense, QuitClient and AccessTokensInfo share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NLog;
using BxServiceLib.Configuration;
using System.Reflection;
using System.IO;
using BxServiceBroker.Admin.Data;
using System.Diagnostics;
using BxServiceBroker.Broker;
using Microsoft.Practices.Unity;
using BxServiceLib.Base;
using System.Web.Http.Controllers;
using BxServiceBrokerWebAPIBase;
using Ionic.Zip;
using System.Threading;
using BxLibCore;
using Newtonsoft.Json;

namespace BxServiceBroker
{
    /// <summary>
    /// Acts both as the module registry and as the connection manager that SetConnectionManager
    /// hands to modules. Members created only in Initialize, such as Assemblies and
    /// myLicenseCheckers, stay null until it has run, so CheckLicense and BrokerReady require
    /// Initialize to have been called first.
    /// </summary>
    public class ModuleManager : IModuleManager, IWebAPIConnectionManager
    {        
        /// <summary>
        /// Holds one database's task pool, keyed in myPools by database name. Both collections hold
        /// task IDs that are resolved against myRunningTasks when PoolsInfo reads them, and
        /// entryLock is held around that read.
        /// </summary>
        public class PoolEntry
        {
            public string name;
            public readonly object entryLock;
            public readonly object waitLock;
            public readonly Queue<string> queuedTasks;
            public readonly Dictionary<string, string> runningTasks;

            /// <summary>
            /// The locks and collections are readonly and created here, so an entry's identity and
            /// its locks stay fixed for the lifetime of the entry.
            /// </summary>
            public PoolEntry()
            {
                entryLock = new object();
                waitLock = new object();
                queuedTasks = new Queue<string>();
                runningTasks = new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Records one client connection counted against a license module. CheckLicense refreshes
        /// lastAccess each time the same access token passes the check.
        /// </summary>
        public class AccessTokenEntry
        {
            public string accessToken;
            public DateTimeOffset lastAccess;
            public string userName;
            public string clientAddress;
            public string clientDeviceID;
            public string clientDeviceName;
            public string clientProcessID;
            public string clientProcessUser;
        }

        /// <summary>
        /// Holds the license state of one license module within one company. The number of keys in
        /// connections is compared with maxConcurrentConnection to decide whether a new access
        /// token may connect. The type and classInstance fields are filled only when the limits
        /// came from GetMaxConcurrentConnectionsWithSystemId.
        /// </summary>
        public class AccessTokenContainer
        {
            public string licenseModule;
            public string company;
            public int maxConcurrentConnection;
            public Dictionary<string, AccessTokenEntry> connections;
            public Type type;
            public object classInstance;

            public AccessTokenContainer()
            {
                connections = new Dictionary<string, AccessTokenEntry>();
            }
        }

        private static Logger Logger = LogManager.GetCurrentClassLogger();
        protected const string DEFAULTWEBAPIDLLSUFFIX = ".webapi.dll";
        protected const string DEFAULTDLLSUFFIX = ".dll";
        protected const string MODULESSUBDIR = "Modules";
        protected const string PARAM_ADMINPWD = "ADMINPWD";

        public List<Assembly> Assemblies { get; private set; }
        public List<string> Modules { get { return BrokerConfiguration.Me.ModuleList; } }
        /// <summary>
        /// Used as the interval stored in each new license-check timing entry that InitializeModule
        /// creates.
        /// </summary>
        public readonly TimeSpan LicenceCheckInterval = new TimeSpan(12, 00, 00);
        public readonly TimeSpan LicenceCheckIntervalOnError = new TimeSpan(00, 05, 00);
                
        /// <summary>
        /// These counters are static, so every ModuleManager instance shares them, and each
        /// constructor call resets both to zero.
        /// </summary>
        public static int myRequestsServed;
        public static double myTotalTime;
        public int RequestsServed { get { return myRequestsServed; } }
        /// <summary>
        /// Averages the processing time over all served requests. For example, 4 requests totalling
        /// 1000 ms give 250, and zero requests give 0 instead of dividing by zero.
        /// </summary>
        public int RequestsAvgMillis { get { return (int)(myRequestsServed == 0 ? 0 : myTotalTime / myRequestsServed); } }

        protected RequestLogger myRequestLogger;

        protected BxServiceLib.Configuration.ServiceEntry myServiceEntry;
        /// <summary>
        /// Keyed by the task's Page. UpdateStatistics adds to it only while TaskEnded holds
        /// myTaskLock.
        /// </summary>
        public Dictionary<string, RequestStatistics> myRequestStatistics;
        protected DateTimeOffset myStartTime;

        /// <summary>
        /// Has one entry per configured database, keyed by DatabaseName and filled in Initialize.
        /// </summary>
        protected Dictionary<string, PoolEntry> myPools;
        public Dictionary<string, PoolEntry> Pools { get { return myPools; } }

        /// <summary>
        /// The outer key is the database (company) name and the inner key is the license module
        /// name returned by a module's GetMaxConcurrentConnections method.
        /// </summary>
        protected Dictionary<string, Dictionary<string, AccessTokenContainer>> myAccessTokens;
        public Dictionary<string, Dictionary<string, AccessTokenContainer>> AccessTokens { get { return myAccessTokens; } }

        /// <summary>
        /// Guards myAccessTokens and the containers and entries inside it.
        /// </summary>
        protected readonly object myAccessTokenLock;
        public object AccessTokenLock { get { return myAccessTokenLock; } }

        /// <summary>
        /// Guards myRunningTasks. TaskEnded also holds it while it updates the global counters and
        /// myRequestStatistics, and PoolsInfo holds it while it walks the pools.
        /// </summary>
        protected readonly object myTaskLock;
        protected Dictionary<string, ActionTaskInfo> myRunningTasks;

        /// <summary>
        /// Collects every directory in which a module file was searched for or found, with no
        /// duplicates, and GetAssemblyDirectories returns it.
        /// </summary>
        protected List<string> myAssemblyDirs;
        protected const string USERDATASUBDIR = @"BX\BX Service Broker";
        protected BxServiceConfigurationManager myServiceConfigurationManager;

        protected List<ModuleInfo> myModuleInfo;
        /// <summary>
        /// Keyed by the full name of the checker's assembly. CheckLicense looks it up with its
        /// module argument, so callers must pass that same assembly full name.
        /// </summary>
        protected Dictionary<string, IWebAPIModuleAccessChecker> myLicenseCheckers;
        protected ServicesContainer myServices;
        private BxServiceBrokerMain.RunParameters myRunParams;

        /// <summary>
        /// Holds one tuple per company. Initialize seeds it with DateTime.MinValue and a zero
        /// BxTime, and InitializeModule replaces that tuple with whatever a module's
        /// GetFeedbackActivationTimings returns.
        /// </summary>
        private readonly BxDictionary<string, Tuple<DateTime, BxTime>> myFeedbackActivationTimings;
        public BxDictionary<string, Tuple<DateTime, BxTime>> LastFeedbackActivation { get { return myFeedbackActivationTimings; } }

        /// <summary>
        /// Maps company, then module type, to a pair of time and interval. InitializeModule adds an
        /// entry with DateTime.Now and LicenceCheckInterval the first time a licensing type is seen
        /// for a company.
        /// </summary>
        private readonly BxDictionary<string, BxDictionary<Type, Tuple<DateTime, TimeSpan>>> myLicenseCheckTimings;
        public BxDictionary<string, BxDictionary<Type, Tuple<DateTime, TimeSpan>>> LicenseCheckTimings { get { return myLicenseCheckTimings; } }

        /// <summary>
        /// Receives the company names of every type that has both GetWmsFeedbackActivation and
        /// SaveFeedbackDataToWmsDatabase, so a company can appear more than once.
        /// </summary>
        public List<string> WmsDatabases = new List<string>();
        public MethodInfo SaveWmsFeedbackDataMethod;

        public Stopwatch Stopwatch;

        /// <summary>
        /// Each action invokes UpdateWebApiTokens on the instance that InitializeModule created for
        /// that type.
        /// </summary>
        private List<Action> myWebApiTokenUpdateCalls;
        public List<Action> WebApiTokenUpdateCalls { get { return myWebApiTokenUpdateCalls; } }

        /// <summary>
        /// When several types expose GetFeedbackActivationTimings, the one initialized last is the
        /// one stored here. KillTask uses it to reach KillRunawayThreads.
        /// </summary>
        public Type LastFeedbackType;
        public object LastFeedbackClass;
        public object LastWmsFeedbackClass;
        public BxDictionary<Type, object> LicenceHandlerTypesAndClasses;

        /// <summary>
        /// Only allocates state and resets the shared static counters. Module loading happens in
        /// Initialize.
        /// </summary>
        public ModuleManager()
        {
            myRequestsServed = 0;
            myTotalTime = 0;
            myStartTime = DateTimeOffset.Now;
            myTaskLock = new object();
            myAccessTokenLock = new object();
            myRunningTasks = new Dictionary<string, ActionTaskInfo>();
            myRequestStatistics = new Dictionary<string, RequestStatistics>();

            myModuleInfo = new List<ModuleInfo>();

            myPools = new Dictionary<string, PoolEntry>();
            myAccessTokens = new Dictionary<string, Dictionary<string, AccessTokenContainer>>();

            myFeedbackActivationTimings = new BxDictionary<string, Tuple<DateTime, BxTime>>();
            myLicenseCheckTimings = new BxDictionary<string, BxDictionary<Type, Tuple<DateTime, TimeSpan>>>();
            LicenceHandlerTypesAndClasses = new BxDictionary<Type, object>();

            myWebApiTokenUpdateCalls = new List<Action>();
        }

        public static string GetVersionStringFromAssembly(System.Reflection.Assembly ass)
        {
            Version v = ass.GetName().Version;

            if (v.Major >= 2020)
                return string.Format("{0:D4}.{1:D2}.{2:D2}.{3:D4}", v.Major, v.Minor, v.Build, v.Revision);
            else if (v.Major > 5)
                return string.Format("{0:D2}.{1:D2}.{2:D5}.{3:D5}", v.Major, v.Minor, v.Build, v.Revision);
            else
            {
                // Treats Build as a count of days and Revision as a count of two-second steps
                // after 2000-01-01. For example, Build 100 and Revision 300 add 100 days and 600
                // seconds, which gives 2000-04-10 00:10. When Build is 0, the date is computed but
                // not shown.
                DateTime builddate = new DateTime(2000, 1, 1).Add(new TimeSpan(24 * v.Build * TimeSpan.TicksPerHour + 2 * v.Revision * TimeSpan.TicksPerSecond));
                if (v.Build == 0) return v.ToString(3);
                else return string.Format("{0} ({1})", v.ToString(3), builddate.ToString("yyyy-MM-dd"));
            }
        }

        /// <summary>
        /// Pools and token maps must be built before any module loads, because InitializeModule
        /// only creates license containers and feedback timings for companies already present here.
        /// A module whose file is missing or fails to load is recorded with an error RunStatus, and
        /// loading continues with the next module.
        /// </summary>
        public void Initialize(IUnityContainer container, BxServiceLib.Configuration.BxServiceConfigurationManager bxServiceConfigurationManager, BxServiceLib.Configuration.ServiceEntry serviceEntry, int forcePort)
        {
            myRequestLogger = container.Resolve<RequestLogger>();
            myServiceConfigurationManager = bxServiceConfigurationManager;
            myServiceEntry = serviceEntry;

            Logger.Info("Initializing pools...");
            // A database name that appears twice makes Dictionary.Add throw, and Initialize does
            // not catch that.
            foreach (DatabaseEntry de in myServiceConfigurationManager.DatabaseConfig.Databases)
            {
                PoolEntry pe = new PoolEntry();
                pe.name = de.DatabaseName;
                myPools.Add(de.DatabaseName, pe);

                Dictionary<string, AccessTokenContainer> acds = new Dictionary<string, AccessTokenContainer>();
                myAccessTokens.Add(de.DatabaseName, acds);

                this.myFeedbackActivationTimings.Add(de.DatabaseName, new Tuple<DateTime, BxTime>(DateTime.MinValue, new BxTime(0)));
            }

            Logger.Info("Initializing modules...");
            Assemblies = new List<Assembly>();
            myLicenseCheckers = new Dictionary<string, IWebAPIModuleAccessChecker>();
            // Gives two base locations: the directory of the running broker assembly and a
            // "Modules" folder under the common application data path.
            string moduleappdir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);            
            string userdatadir = Path.Combine(Util.GetCommonApplicationDataPath(USERDATASUBDIR, true), MODULESSUBDIR);
            Logger.Info("Module base directory: {0}", userdatadir);

            myAssemblyDirs = new List<string>();
            myAssemblyDirs.Add(moduleappdir);
            myAssemblyDirs.Add(userdatadir);

            foreach (string mod in BrokerConfiguration.Me.ModuleList)
            {
                // Skips blank entries silently, so they produce no ModuleInfo at all.
                if (string.IsNullOrEmpty(mod))
                    continue;
                    
                string use = mod;
                string moddir = null;
                // An entry with a path is split up. For example, "D:\Mods\X.dll" searches
                // "D:\Mods" for "X.dll", and that directory is added to myAssemblyDirs.
                if (use.Contains(Path.DirectorySeparatorChar))
                {   
                    moddir = Path.GetDirectoryName(use);
                    use = Path.GetFileName(use);
                }                      
          
                ModuleInfo mi = new ModuleInfo();
                mi.ModuleName = use;
                mi.RunStatus = "OK";
                mi.Version = "";

                Logger.Info("Module: " + use);

                string dllt = use;

                string searchdir = moduleappdir;
                if (moddir != null) 
                {
                    searchdir = moddir;
                    if (!myAssemblyDirs.Contains(searchdir)) myAssemblyDirs.Add(searchdir);
                }

                // Searches in this order: the entry's own directory, or the application directory
                // if the entry has none, then the user data Modules folder, then a subfolder of it
                // named after the part of the file name before the first dot.
                if (!File.Exists(Path.Combine(searchdir, dllt)))
                {             
                     searchdir = userdatadir;
                     if (!File.Exists(Path.Combine(searchdir, dllt)))
                     {
                        string modname = Path.GetFileNameWithoutExtension(dllt);
                        // For example, an entry "Foo.Bar" or "Foo.Bar.dll" both search the
                        // subfolder "Foo".
                        if (modname.Contains('.')) modname = modname.Substring(0, modname.IndexOf('.'));
                        searchdir = Path.Combine(userdatadir, modname);                       

                        // The two suffix probes run in sequence. For "Foo.Bar", if
                        // "Foo.Bar.webapi.dll" exists, dllt becomes that name and the second probe
                        // then tests "Foo.Bar.webapi.dll.dll". Otherwise the second probe tests
                        // "Foo.Bar.dll".
                        if (File.Exists(Path.Combine(searchdir, dllt + DEFAULTWEBAPIDLLSUFFIX)))
                        {
                            dllt += DEFAULTWEBAPIDLLSUFFIX;
                        }
                        if (File.Exists(Path.Combine(searchdir, dllt + DEFAULTDLLSUFFIX)))
                        {
                            dllt += DEFAULTDLLSUFFIX;
                        }

                        // Records the missing file as the module's RunStatus and skips to the next
                        // entry, so one missing module does not stop the others from loading.
                        if (!File.Exists(Path.Combine(searchdir, dllt)))
                        {
                            string errs = string.Format("Module file not found: {0} search directories={1}", dllt, userdatadir + ";" + searchdir);
                            mi.RunStatus = errs;
                            Logger.Error(errs);
                            myModuleInfo.Add(mi);
                            continue;
                        }
                        else
                        {
                            if (!myAssemblyDirs.Contains(searchdir)) myAssemblyDirs.Add(searchdir);
                        }
                     }
                }

                string dllname = Path.Combine(searchdir, dllt);

                // An exception from LoadFrom or from InitializeModule only marks this module as
                // failed. Types initialized before the exception keep their registrations, and the
                // assembly is added to Assemblies only if initialization finished, so BrokerReady
                // skips it otherwise.
                try
                {                    
                    Assembly ass = System.Reflection.Assembly.LoadFrom(dllname);
                    mi.Version = GetVersionStringFromAssembly(ass);
                    Logger.Info("Module: " + use+", Version: "+mi.Version);
                    InitializeModule(ass, container, bxServiceConfigurationManager, serviceEntry, forcePort);
                    Assemblies.Add(ass);
                }
                catch (Exception ex)
                {
                    string errs = string.Format("Module load error. Module={0} Error={1}", use, ex.ToString());
                    mi.RunStatus = errs;
                    Logger.Error(errs);
                }

                // Adds a ModuleInfo for each non-blank entry that was attempted, whether it loaded
                // or failed.
                myModuleInfo.Add(mi);                
            }
            Logger.Info("Initialization done");
        }

        /// <summary>
        /// Each exported type with a public method named "Initialize" is created through its
        /// parameterless constructor and initialized. Then optional hooks are looked up by name
        /// and, where present, invoked in a fixed order. An overloaded hook name makes GetMethod
        /// throw AmbiguousMatchException, which Initialize reports as a load error for the whole
        /// module.
        /// </summary>
        protected void InitializeModule(Assembly ass, IUnityContainer container, BxServiceLib.Configuration.BxServiceConfigurationManager bxServiceConfigurationManager, BxServiceLib.Configuration.ServiceEntry serviceEntry, int forcePort)
        {
            foreach (Type t in ass.GetExportedTypes())
            {
                MethodInfo m = t.GetMethod("Initialize");
                if (m != null)
                {
                    object classInstance = Activator.CreateInstance(t, null);
                    // The second argument is the service's database list serialized by
                    // DatabaseEntry.FromList. It is parsed back with DatabaseEntry.ToList further
                    // down to obtain the company names.
                    object[] args = new object[] { container, BxServiceLib.Configuration.DatabaseEntry.FromList(bxServiceConfigurationManager.GetDatabasesForService(serviceEntry.ID)) };
                    m.Invoke(classInstance, args);

                    // The key is the assembly full name, so a second checker type in the same
                    // assembly makes Add throw and fails the module load.
                    if (classInstance is IWebAPIModuleAccessChecker)
                    {
                        myLicenseCheckers.Add(classInstance.GetType().Assembly.FullName, (IWebAPIModuleAccessChecker)classInstance);
                    }
                    
                    MethodInfo methodInfoWebApiUpdate = t.GetMethod("UpdateWebApiTokens");
                    if (methodInfoWebApiUpdate != null)
                    {
                        // Captures this type's MethodInfo and instance, so each later call reaches
                        // the same object that Initialize was invoked on.
                        this.myWebApiTokenUpdateCalls.Add(() =>
                        {
                            methodInfoWebApiUpdate.Invoke(classInstance, null);
                        });
                    }

                    MethodInfo setPorts = t.GetMethod("SetPorts");
                    if (setPorts != null)
                    {
                        // The ports come from the service parameters, with 50231 and 50232 as
                        // defaults. A forcePort above zero replaces the HTTP port and sets the SSL
                        // port to 0, so forcePort 8080 passes (8080, 0).
                        int port = serviceEntry.GetParameterInt(BrokerConfiguration.CONFENTRY_PORT, 50231);
                        int sslport = serviceEntry.GetParameterInt(BrokerConfiguration.CONFENTRY_SSLPORT, 50232);
                        if (forcePort > 0)
                        {
                            port = forcePort;
                            sslport = 0;
                        }

                        object[] args2 = new object[] { port, sslport };
                        setPorts.Invoke(classInstance, args2);
                    }

                    MethodInfo setConnectMgr = t.GetMethod("SetConnectionManager");
                    if (setConnectMgr != null)
                    {
                        object[] args2 = new object[] { this };
                        setConnectMgr.Invoke(classInstance, args2);
                    }

                    // The system-id variant is preferred. The older GetMaxConcurrentConnections is
                    // consulted only when this one is absent. In both cases only companies already
                    // created in Initialize get containers.
                    MethodInfo methodInfoGetMaxConCurrentWthSystemId = t.GetMethod("GetMaxConcurrentConnectionsWithSystemId");
                    var databaseEntries = DatabaseEntry.ToList((string)args[1]);
                    var companies = databaseEntries.Select(d => d.DatabaseName).ToList();
                    if (methodInfoGetMaxConCurrentWthSystemId != null)
                    {
                        LicenceHandlerTypesAndClasses.Add(t, classInstance);
                        foreach (string company in companies)
                        {
                            Dictionary<string, AccessTokenContainer> alist;
                            if (myAccessTokens.TryGetValue(company, out alist))
                            {
                                BxDictionary<Type, Tuple<DateTime, TimeSpan>> myLicenseCheckTimingsCompany;
                                // Timing entries are created once per company and type. If an
                                // entry already exists, it is left unchanged.
                                if (!myLicenseCheckTimings.TryGetValue(company, out myLicenseCheckTimingsCompany))
                                {
                                    myLicenseCheckTimingsCompany = new BxDictionary<Type, Tuple<DateTime, TimeSpan>>();
                                    myLicenseCheckTimings.Add(company, myLicenseCheckTimingsCompany);
                                }

                                Tuple<DateTime, TimeSpan> myLicenseCheckTimingsEntry;
                                if (!myLicenseCheckTimingsCompany.TryGetValue(t, out myLicenseCheckTimingsEntry))
                                {
                                    myLicenseCheckTimingsEntry = new Tuple<DateTime, TimeSpan>(DateTime.Now, LicenceCheckInterval);
                                    myLicenseCheckTimingsCompany.Add(t, myLicenseCheckTimingsEntry);
                                }

                                // InstallationNumber and SystemNumber are passed with whatever
                                // values they hold at load time, which is null if nothing has set
                                // them yet.
                                object[] getMaxConcurrentWithSystemIdArgs = new object[] { company, this.InstallationNumber, this.SystemNumber };
                                // The returned map goes from license module name to its maximum
                                // connection count, and null means no licenses for this company.
                                // If two types return the same license module for one company,
                                // alist.Add throws.
                                var maxConNumbers = (Dictionary<string, int>)(methodInfoGetMaxConCurrentWthSystemId.Invoke(classInstance, getMaxConcurrentWithSystemIdArgs));
                                if (maxConNumbers != null)
                                {
                                    foreach (var maxConNum in maxConNumbers)
                                    {
                                        var alistEntry = new AccessTokenContainer();
                                        alistEntry.company = company;
                                        alistEntry.licenseModule = maxConNum.Key;
                                        alistEntry.maxConcurrentConnection = maxConNum.Value;
                                        alistEntry.type = t;
                                        alistEntry.classInstance = classInstance;
                                        // Unlike the legacy branch below, this container keeps the
                                        // providing type and instance.
                                        alist.Add(alistEntry.licenseModule, alistEntry);
                                        Logger.Info($"Added license for {maxConNum.Key} with {maxConNum.Value} instances");
                                    }
                                }
                            }
                        }
                    }
                    else
                    { // just for legacy compatibility, if the module has the deprecated method call this one
                        // The legacy path fills containers the same way but creates no
                        // license-check timing entry and records no type or instance.
                        MethodInfo methodInfoGetMaxConCurrent = t.GetMethod("GetMaxConcurrentConnections");
                        if (methodInfoGetMaxConCurrent != null)
                        {
                            foreach (var company in companies)
                            {
                                Dictionary<string, AccessTokenContainer> alist;
                                if (myAccessTokens.TryGetValue(company, out alist))
                                {
                                    object[] getMaxConcurrentArgs = new object[] { company };
                                    var maxConNumbers = (Dictionary<string, int>)(methodInfoGetMaxConCurrent.Invoke(classInstance, getMaxConcurrentArgs));
                                    if (maxConNumbers != null)
                                    {
                                        foreach (var maxConNum in maxConNumbers)
                                        {
                                            var alistEntry = new AccessTokenContainer();
                                            alistEntry.company = company;
                                            alistEntry.licenseModule = maxConNum.Key;
                                            alistEntry.maxConcurrentConnection = maxConNum.Value;
                                            alist.Add(alistEntry.licenseModule, alistEntry);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Overwrites the company's feedback timing slot with the module's DateTime and
                    // converts the int to a BxTime. Companies missing from the slot map are
                    // skipped.
                    MethodInfo methodInfoLastFeedbackActivation = t.GetMethod("GetFeedbackActivationTimings");
                    if (methodInfoLastFeedbackActivation != null)
                    {
                        LastFeedbackType = t;
                        LastFeedbackClass = classInstance;
                        foreach (var company in companies)
                        {
                            if (this.myFeedbackActivationTimings.ContainsKey(company))
                            {
                                var args3 = new object[] { company };
                                var t2 = (Tuple<DateTime, int>)methodInfoLastFeedbackActivation.Invoke(classInstance, args3);

                                this.myFeedbackActivationTimings[company] = new Tuple<DateTime, BxTime>(t2.Item1, new BxTime(t2.Item2));
                            }
                        }
                    }

                    // LastWmsFeedbackClass is set even when the save method is missing. Companies
                    // are registered and activated only if SaveFeedbackDataToWmsDatabase also
                    // exists. Each qualifying type overwrites SaveWmsFeedbackDataMethod.
                    MethodInfo methodInfoWmsFeedbackActivation = t.GetMethod("GetWmsFeedbackActivation");
                    if (methodInfoWmsFeedbackActivation != null)
                    {
                        LastWmsFeedbackClass = classInstance;
                        SaveWmsFeedbackDataMethod = t.GetMethod("SaveFeedbackDataToWmsDatabase");
                        if (SaveWmsFeedbackDataMethod != null)
                        {
                            foreach (var company in companies)
                            {
                                WmsDatabases.Add(company);
                                var args3 = new object[] { company };
                                methodInfoWmsFeedbackActivation.Invoke(classInstance, args3);
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Runs after every module has loaded and calls BrokerReady(container) on each exported
        /// type that has it. Instances are resolved through the Unity container rather than taken
        /// from the ones InitializeModule created with Activator.
        /// </summary>
        public void BrokerReady(IUnityContainer container)
        {
            foreach (var ass in Assemblies)
                foreach (Type t in ass.GetExportedTypes())
                {
                    MethodInfo m = t.GetMethod("BrokerReady");
                    if (m != null)
                    {
                        var classInstance = container.Resolve(t);
                        var args = new object[] { container };
                        m.Invoke(classInstance, args);
                    }
                }
        }

        /// <summary>
        /// Returns true without counting when the module has no checker, when CheckCompany rejects
        /// the task, or when GetModule returns null. Otherwise the result depends on the license
        /// container. For example, with a maximum of 2 and tokens A and B connected, A passes and C
        /// is refused, but C passes once QuitClient has removed B.
        /// </summary>
        public bool CheckLicense(string module, BxServiceBrokerWebAPIBase.IActionTaskInfoAccess ti, out int maxConcurrent)
        {
            // Stays -1 whenever no license container was reached.
            maxConcurrent = -1;
            if (myLicenseCheckers.ContainsKey(module))
            {
                DateTimeOffset now = DateTimeOffset.Now;
                if (myLicenseCheckers[module].CheckCompany(ti))
                {
                    string moduleForLicense = myLicenseCheckers[module].GetModule(ti);
                    if (moduleForLicense != null)
                    {
                        lock (myAccessTokenLock)
                        {
                            Dictionary<string, AccessTokenContainer> alist = null;
                            if (myAccessTokens.TryGetValue(ti.Company, out alist))
                            {
                                AccessTokenContainer alvl = null;
                                if (alist.TryGetValue(moduleForLicense, out alvl))
                                {
                                    maxConcurrent = alvl.maxConcurrentConnection;
                                    // A limit of -999 skips token counting entirely. The checker's
                                    // CheckAccess decides, and no connection entry is recorded.
                                    if (alvl.maxConcurrentConnection == -999)
                                    {
                                        return myLicenseCheckers[module].CheckAccess(ti);
                                    }
                                    AccessTokenEntry ate = null;
                                    // A token that is already connected passes regardless of the
                                    // limit, and its lastAccess is refreshed.
                                    if (alvl.connections.TryGetValue(ti.AccessToken, out ate))
                                    {
                                        ate.lastAccess = now;                                        
                                        return true;
                                    }
                                    else
                                    if (alvl.maxConcurrentConnection == -888 ||
                                        (alvl.maxConcurrentConnection > 0 && alvl.connections.Count < alvl.maxConcurrentConnection))
                                    {
                                        ate = new AccessTokenEntry();
                                        ate.accessToken = ti.AccessToken;
                                        ate.lastAccess = now;
                                        ate.userName = ti.Username;                                        
                                        ate.clientAddress = ti.ClientAddress;
                                        ate.clientDeviceID = ti.ClientDeviceID;
                                        ate.clientDeviceName = ti.ClientDeviceName;
                                        ate.clientProcessID = ti.ClientProcessID;
                                        ate.clientProcessUser = ti.ClientProcessUser;
                                        alvl.connections.Add(ti.AccessToken, ate);
                                                                            
                                        return true;
                                    }
                                    else
                                    {
                                        return false;
                                    }
                                }
                                else
                                {
                                    // A license module that the checker names but the company has
                                    // no container for is logged and denied.
                                    string errs = string.Format("Missing license module between access tokens error. Module={0} Company={1} LicenseModule={2}", module, ti.Company, moduleForLicense);
                                    Logger.Error(errs);
                                    return false;
                                }
                            }
                            else
                            {
                                string errs = string.Format("Missing company between access tokens error. Module={0} Company={1}", module, ti.Company);
                                Logger.Error(errs);
                                return false;
                            }
                        }
                    }
                    else
                    {
                        // With no license module to count against, only the lastAccess of this
                        // token is refreshed in every container of the company, and the call still
                        // ends in true. This branch runs without taking myAccessTokenLock.
                        Dictionary<string, AccessTokenContainer> alist = null;
                        if (myAccessTokens.TryGetValue(ti.Company, out alist))
                        {
                            foreach (var alvl in alist.Values)
                            {
                                AccessTokenEntry ate = null;
                                if (alvl.connections.TryGetValue(ti.AccessToken, out ate))
                                {
                                    ate.lastAccess = now;
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Only unregisters the module from the broker configuration. The loaded assembly, its
        /// registrations and its ModuleInfo entry stay in place for the current run.
        /// </summary>
        public void RemoveModule(string module)
        {
            Logger.Info("Module remove started... ({0})", module);

            BrokerConfiguration.Me.UnregisterInstalledModule(module);
            Logger.Info("Module removed");
        }

        /// <summary>
        /// The installer's returned name is written back into the caller's ModuleInfo. The new
        /// entry is marked "RESTARTNEEDED" with version "?" because the module is loaded only by a
        /// later Initialize.
        /// </summary>
        public void InstallModule(ModuleInfo module)
        {
            module.ModuleName = BxSBModuleInstaller.InstallModule(module.InstallerPackageData);

            myModuleInfo.Add(new ModuleInfo() { ModuleName = module.ModuleName, RunStatus = "RESTARTNEEDED", Version = "?" });
        }

        /// <summary>
        /// TaskEnded calls this while holding myTaskLock.
        /// </summary>
        internal void IncreaseRequestStats(double milliSecs)
        {
            myRequestsServed++;
            myTotalTime += milliSecs;
        }

        public void SetServices(ServicesContainer servicesContainer)
        {
            myServices = servicesContainer;
        }

        public ServicesContainer GetServices()
        {
            return myServices;
        }

        /// <summary>
        /// Copies the running tasks under the lock into a new list. The ActionTaskInfo objects
        /// themselves are shared, not copied.
        /// </summary>
        public IList<ActionTaskInfo> RunningTasksInfo
        {
            get
            {
                IList<ActionTaskInfo> al = null;
                lock (myTaskLock)
                {
                    al = new List<ActionTaskInfo>(myRunningTasks.Values.ToArray());
                }
                return al;
            }
        }

        /// <summary>
        /// Locks myTaskLock and then each pool's entryLock, in that order. GetTaskByID takes
        /// myTaskLock again, which Monitor allows on the same thread. Task IDs that are no longer
        /// running are skipped, so a queue [a, b, c] with b gone reports a as 1 and c as 2.
        /// </summary>
        public IList<PoolInfo> PoolsInfo
        {
            get
            {
                IList<PoolInfo> al = new List<PoolInfo>();
                lock (myTaskLock)
                {
                    foreach (PoolEntry pe in myPools.Values)
                    {
                        PoolInfo pi = new PoolInfo();
                        pi.Company = pe.name;
                        pi.TaskInfo = new List<PoolTaskInfo>();
                        pi.QueueInfo = new List<PoolQueueInfo>();

                        lock (pe.entryLock)
                        {                            
                            foreach (String tid in pe.runningTasks.Values)
                            {
                                var ati = GetTaskByID(tid);
                                if (ati != null)
                                {
                                    var pti = new PoolTaskInfo();
                                    pti.ID = ati.ID;
                                    pti.TaskName = ati.TaskName;
                                    pti.Create = ati.Create;
                                    pti.Start = ati.Start;
                                    pti.TaskState = ati.TaskState;
                                    pti.TaskMaxDuration = ati.TaskMaxDuration;
                                    pti.Page = ati.Page;
                                    pti.Company = ati.Company;
                                    pti.Method = ati.Method;
                                    pti.RequestUri = ati.RequestUri;
                                    pti.Module = ati.Module;                                    
                                    pi.TaskInfo.Add(pti);
                                }
                            }
                            int s = 0;
                            foreach (String tid in pe.queuedTasks)
                            {
                                var ati = GetTaskByID(tid);
                                if (ati != null)
                                {
                                    s++;
                                    var pqi = new PoolQueueInfo();
                                    pqi.Sequence = s;
                                    pqi.ID = ati.ID;
                                    pqi.TaskName = ati.TaskName;
                                    pqi.Create = ati.Create;
                                    pqi.TaskState = ati.TaskState;
                                    pqi.TaskMaxDuration = ati.TaskMaxDuration;
                                    pqi.Page = ati.Page;
                                    pqi.Company = ati.Company;
                                    pqi.Method = ati.Method;
                                    pqi.RequestUri = ati.RequestUri;
                                    pqi.Module = ati.Module;
                                    pi.QueueInfo.Add(pqi);
                                }
                            }
                        }
                        al.Add(pi);
                    }
                }
                return al;
            }
        }

        /// <summary>
        /// Flattens the two-level token map into one entry per company and license module, with the
        /// connection details copied under myAccessTokenLock.
        /// </summary>
        public IList<AccessTokenInfo> AccessTokensInfo
        {
            get
            {
                IList<AccessTokenInfo> al = new List<AccessTokenInfo>();
                lock (myAccessTokenLock)
                {
                    foreach (string c in myAccessTokens.Keys)
                    {
                        Dictionary<string, AccessTokenContainer> alist = myAccessTokens[c];
                        foreach (string a in alist.Keys)
                        {
                            AccessTokenContainer atac = alist[a];

                            AccessTokenInfo ati = new AccessTokenInfo();
                            ati.Company = c;
                            ati.LicenseModule = a;
                            ati.MaxConcurrentConnections = atac.maxConcurrentConnection;
                            ati.ConnectionInfo = new List<AccessTokenConnectionInfo>();
                            foreach (AccessTokenEntry ate in atac.connections.Values)
                            {
                                AccessTokenConnectionInfo atci = new AccessTokenConnectionInfo();
                                atci.AccessToken = ate.accessToken;
                                atci.LastAccess = ate.lastAccess;
                                atci.UserName = ate.userName;
                                atci.ClientAddress = ate.clientAddress;
                                atci.ClientDeviceID = ate.clientDeviceID;
                                atci.ClientDeviceName = ate.clientDeviceName;
                                atci.ClientProcessID = ate.clientProcessID;
                                atci.ClientProcessUser = ate.clientProcessUser;
                                ati.ConnectionInfo.Add(atci);
                            }
                            al.Add(ati);
                        }
                    }
                }
                return al;
            }
        }

        /// <summary>
        /// Adding a task whose ID is already running makes Dictionary.Add throw.
        /// </summary>
        internal void TaskStarted(ActionTaskInfo ti)
        {
            lock (myTaskLock)
            {
                myRunningTasks.Add(ti.ID, ti);
            }
        }

        /// <summary>
        /// Matches the "admin_" prefix case-insensitively. The task's Page must not be null.
        /// </summary>
        protected bool IsAdminPage(ActionTaskInfo ti)
        {
            return ti.Page.ToLower().StartsWith("admin_");
        }

        /// <summary>
        /// Measures two durations. Elapsed runs from creation, including any waiting, and
        /// elapsedmillisecs runs from start, or is 0 if the task never started. For example, a task
        /// created at .000, started at .200 and ended at .700 gives 700 and 500, and 500 goes into
        /// the stats. Admin pages still count in the global counters but are left out of the
        /// request log and per-page statistics.
        /// </summary>
        internal void TaskEnded(ActionTaskInfo ti)
        {
            lock (myTaskLock)
            {
                DateTimeOffset now = DateTimeOffset.Now;
                double elapsed = (now - ti.Create).TotalMilliseconds;
                double elapsedmillisecs = ti.Start == null ? 0 : (now - ti.Start.Value).TotalMilliseconds;
                ti.ElapsedMilliseconds = (int)elapsedmillisecs;
                IncreaseRequestStats(elapsedmillisecs);
                myRunningTasks.Remove(ti.ID);
                if (!IsAdminPage(ti))
                {
                    myRequestLogger.LogAccess(ti, now, elapsed, elapsedmillisecs);
                    UpdateStatistics(ti, elapsedmillisecs);
                }
            }
        }


        /// <summary>
        /// Keeps per-page totals. For example, two calls of 100 ms and 300 ms, one with an
        /// exception, give a total of 400, 2 calls, 1 error and an average of 200.
        /// </summary>
        private void UpdateStatistics(ActionTaskInfo ti, double elapsedmillisecs)
        {
            if (!myRequestStatistics.ContainsKey(ti.Page))
                myRequestStatistics.Add(ti.Page, new RequestStatistics() { Module = ti.Module, ControllerMethod = ti.Page });

            RequestStatistics rs = myRequestStatistics[ti.Page];
            rs.TotalProcessingTimeMillis += elapsedmillisecs;
            rs.TotalNumberOfCalls++;
            if (!string.IsNullOrEmpty(ti.Exception))
                rs.ErrorCount++;

            rs.AverageProcessingTimeMillis = rs.TotalProcessingTimeMillis / rs.TotalNumberOfCalls;
        }

        /// <summary>
        /// Returns detail-free clones with the last entries of RequestLog first, capped at limit. A
        /// limit of 0 or less yields an empty list.
        /// </summary>
        public IList<RequestLogEntry> GetLogsReverseOrder(int limit)
        {
            return myRequestLogger.RequestLog.Select(item => item.CloneWithoutDetails()).Reverse().Take(limit).ToList();
        }

        public List<RequestStatistics> GetPageStatitics()
        {
            return myRequestStatistics.Values.ToList();
        }

        public int UptimeSeconds { get { return (int)((DateTimeOffset.Now - myStartTime).TotalSeconds); } }

        public bool LogInputOutputData { get; set; }
        public string SystemNumber { get; set; }
        public string InstallationNumber { get; set; }
        /// <summary>
        /// Returns null when no entry has this ID.
        /// </summary>
        public RequestLogEntry GetLog(int id)
        {
            return myRequestLogger.RequestLog.FirstOrDefault(x => x.ID == id);
        }

        /// <summary>
        /// LoadedModules lists the configured module names, including modules that failed to load.
        /// Databases is filled only after Initialize has set myServiceEntry. Modules hands out the
        /// live myModuleInfo list.
        /// </summary>
        public StatusInfo GetStatusInfo()
        {
            StatusInfo si = new StatusInfo()
            {
                ServerVersion = GetVersionStringFromAssembly(System.Reflection.Assembly.GetExecutingAssembly()),
                Status = "Running",
                UptimeSeconds = UptimeSeconds,
                ServerStartedAt = myStartTime,
                RequestsServed = RequestsServed,
                RequestAvgTimeMillis = RequestsAvgMillis,
                LoadedModules = string.Join(", ", Modules.ToArray())
            };

            si.Databases = new List<DatabaseInfo>();
            if (myServiceEntry != null)
            {
                var dbentr = myServiceConfigurationManager.GetDatabasesForService(myServiceEntry.ID);                
                foreach (DatabaseEntry de in dbentr)
                {
                    si.Databases.Add(new DatabaseInfo() { DatabaseName = de.DatabaseName, SAPUsername = de.SAPUsername, SQLUsername = de.SQLUser, Server = de.Server, CompanyName = de.CompanyName });                    
                }
            }
            si.Modules = myModuleInfo;
            return si;
        }

        public List<string> GetAssemblyDirectories()
        {
            return myAssemblyDirs;
        }

        /// <summary>
        /// Returns null for an ID that is not running, whether it has already ended or never
        /// started.
        /// </summary>
        public ActionTaskInfo GetTaskByID(string id)
        {
            ActionTaskInfo ati = null;
            lock (myTaskLock)
            {
                 myRunningTasks.TryGetValue(id, out ati);
            }
            return ati;
        }

        public void KillTaskByID(string id)
        {
            ActionTaskInfo ati = GetTaskByID(id);
            if (ati != null)
            {
                KillTask(ati);
            }

        }

        /// <summary>
        /// Interrupts the task's thread first and waits up to 2 seconds. If the thread ends within
        /// that time, nothing more is done. Otherwise the feedback module's KillRunawayThreads is
        /// called for the task's company, and then the thread is aborted.
        /// </summary>
        public void KillTask(ActionTaskInfo task)
        {
            task.GetThread().Interrupt();
            if (!task.GetThread().Join(2000))
            {
                // this is feedback specific code, but simple to put here. If the feedback is run as async then a new thread could be running and the interruption won't kill it....
                MethodInfo m = LastFeedbackType?.GetMethod("KillRunawayThreads");
                if (m != null) {
                   var args = new object[] { task.Company };
                   m.Invoke(LastFeedbackClass, args);
                }

                bool lockWasTaken = false;
                try
                {
                    // This overload returns at once. Abort happens only if the task's monitor was
                    // free and the task is not already in the EXCEPTION state.
                    Monitor.TryEnter(task, ref lockWasTaken);
                    if (lockWasTaken && task.TaskState != TaskState.EXCEPTION)
                    {
                        task.GetThread().Abort();
                    }
                }
                finally
                {
                    if (lockWasTaken)
                    {
                        Monitor.Exit(task);
                    }
                }

            }
        }

        /// <summary>
        /// Grants access when no ADMINPWD parameter exists, or when both the configured and the
        /// supplied passwords are empty. Otherwise the supplied value must be Base64 of UTF-8 text.
        /// For example, a configured "abc" matches a supplied "YWJj". Invalid Base64 throws inside
        /// the try block, so the method returns false.
        /// </summary>
        public bool CheckPassword(string userPwd)
        {
            bool result = false;
            try
            {
                 BxServiceLib.Configuration.ParameterEntry pent = myServiceConfigurationManager.ServiceConfig.GlobalParameters.Find(i => i.Name == PARAM_ADMINPWD);
                 if (pent == null || (string.IsNullOrEmpty(pent.Value) && string.IsNullOrEmpty(userPwd)))
                 {
                     result = true;
                 }
                 else if (string.IsNullOrEmpty(userPwd))
                 {
                     result = false;
                 }
                 else
                 {
                     byte[] encodedBytes = System.Convert.FromBase64String(userPwd);
                     string decodedPwd = System.Text.Encoding.UTF8.GetString(encodedBytes);

                     if (pent == null || string.IsNullOrEmpty(pent.Value))
                     {
                         result = false;
                     }
                     else
                     {
                         string configPwd = pent.Value;
                         // A configured value starting with "*ENC*" has the prefix removed and the
                         // rest decoded with TXStringEncoder before the exact comparison.
                         if (configPwd.StartsWith("*ENC*")) configPwd = BxLibCore.TXStringEncoder.Decode(configPwd.Remove(0, "*ENC*".Length));
                         result = configPwd == decodedPwd;
                     }
                 }
            } catch (Exception)
            {
                result = false;
            }
            return result;         
        }

        /// <summary>
        /// Removes the token from every license container of the company. Returns true if it was
        /// removed from at least one, and false for an unknown company or an unknown token.
        /// </summary>
        public bool QuitClient(string company, string accessToken)
        {
            bool result = false;
            Dictionary<string, AccessTokenContainer> alist = null;
            lock (myAccessTokenLock)
            {
                if (myAccessTokens.TryGetValue(company, out alist))
                {
                    foreach (var alvl in alist.Values)
                    {
                        if (alvl.connections.Remove(accessToken)) result = true;
                    }
                }
            }
            return result;
        }
    }
}
