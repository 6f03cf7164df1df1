/*
 * Defines the plain data shapes that the admin controllers return as JSON and that the console
 * self-test reads back: broker status with its databases and modules, running and pooled tasks,
 * access tokens with their connections, request log entries and per-method statistics.
 * ActionTaskInfo also holds a thread reference, and RequestLogEntry can copy itself; the other
 * types are property bags with no logic.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BxServiceBrokerWebAPIBase;

namespace BxServiceBroker.Admin.Data
{
    public class ModuleInfo
    {
        public string ModuleName { get; set; }
        /// <summary>
        /// With ExitIfAnyModuleLoadingFails set, Run's startup check treats any value other than
        /// exactly "OK" as a failed module.
        /// </summary>
        public string RunStatus { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// Json.NET writes a byte array as a base64 string in JSON; Admin_ModulesController.Post
        /// receives it along with the rest of the module.
        /// </summary>
        public byte[] InstallerPackageData { get; set; }
    }

    public class DatabaseInfo
    {
        public string DatabaseName { get; set; }
        public string SAPUsername { get; set; }
        public string SQLUsername { get; set; }
        public string Server { get; set; }
        public string CompanyName { get; set; }
    }

    public class StatusInfo
    {
        public string ServerVersion { get; set; }
        public string Status { get; set; }
        public int UptimeSeconds { get; set; }
        public DateTimeOffset ServerStartedAt { get; set; }
        public int RequestsServed { get; set; }
        public int RequestAvgTimeMillis { get; set; }
        public string LoadedModules { get; set; }
        public List<DatabaseInfo> Databases { get; set; }
        /// <summary>
        /// The console self-test iterates this list to print each module's RunStatus.
        /// </summary>
        public List<ModuleInfo> Modules { get; set; }
    }

    /// <summary>
    /// With no explicit values the members are numbered 0 to 5 in this order, so inserting or
    /// reordering members changes the number that any integer-serialized state maps to.
    /// </summary>
    public enum TaskState
    {
        Received,
        Waiting,
        Running,
        Executing,
        Completed,
        EXCEPTION
    }

    public class ActionTaskInfo : IActionTaskInfoAccess
    {
        // Kept in a field, so that the JSON of running tasks leaves the serving thread out
        protected Thread myThread;

        public string ID { get; set; }
        public string TaskName { get; set; }
        public string Company { get; set; }
        public string Username { get; set; }
        public string AccessToken { get; set; }
        public string ClientAddress { get; set; }
        public string ClientDeviceID { get; set; }
        public string ClientDeviceName { get; set; }
        public string ClientProcessID { get; set; }
        public string ClientProcessUser { get; set; }
        public DateTimeOffset Create { get; set; }
        /// <summary>
        /// Nullable, unlike Create, so a task can report its creation time while having no start
        /// time.
        /// </summary>
        public DateTimeOffset? Start { get; set; }
        public string RequestUri { get; set; }
        public string Page { get; set; }
        public string Module { get; set; }
        public string Method { get; set; }
        public string Language { get; set; }
        public TaskState TaskState { get; set; }
        public int TaskMaxDuration { get; set; }
        public string InputData { get; set; }
        public string OutputData { get; set; }
        public string Exception { get; set; }
        public int ElapsedMilliseconds { get; set; }

        /// <summary>
        /// SetThread and GetThread are the only access to the thread field, which keeps it out of
        /// the public properties.
        /// </summary>
        public void SetThread(Thread thread)
        {
            myThread = thread;
        }

        public Thread GetThread()
        {
            return myThread;
        }
    }

    /// <summary>
    /// A reduced view of a task for the pool listing; PoolQueueInfo drops Start and adds Sequence.
    /// </summary>
    public class PoolTaskInfo
    {
        public string ID { get; set; }
        public string TaskName { get; set; }
        public DateTimeOffset Create { get; set; }
        public DateTimeOffset? Start { get; set; }
        public TaskState TaskState { get; set; }
        public int TaskMaxDuration { get; set; }
        public string Page { get; set; }
        public string Company { get; set; }
        public string Method { get; set; }
        public string RequestUri { get; set; }
        public string Module { get; set; }
    }

    public class PoolQueueInfo
    {
        public int Sequence { get; set; }
        public string ID { get; set; }
        public string TaskName { get; set; }
        public DateTimeOffset Create { get; set; }
        public TaskState TaskState { get; set; }
        public int TaskMaxDuration { get; set; }
        public string Page { get; set; }
        public string Company { get; set; }
        public string Method { get; set; }
        public string RequestUri { get; set; }
        public string Module { get; set; }
    }

    /// <summary>
    /// Groups one company's tasks and queue entries.
    /// </summary>
    public class PoolInfo
    {
        public string Company { get; set; }
        public List<PoolTaskInfo> TaskInfo { get; set; }
        public List<PoolQueueInfo> QueueInfo { get; set; }
    }

    public class AccessTokenConnectionInfo
    {
        public string AccessToken { get; set; }
        public DateTimeOffset LastAccess { get; set; }
        public string UserName { get; set; }
        public string ClientAddress { get; set; }
        public string ClientDeviceID { get; set; }
        public string ClientDeviceName { get; set; }
        public string ClientProcessID { get; set; }
        public string ClientProcessUser { get; set; }
    }

    public class AccessTokenInfo
    {
        public string Company { get; set; }
        public string LicenseModule { get; set; }
        public int MaxConcurrentConnections { get; set; }
        public List<AccessTokenConnectionInfo> ConnectionInfo { get; set; }
    }

    public class RequestLogEntry
    {
        /// <summary>
        /// Admin_LogsController.GetLog looks entries up by this id and answers 404 when none is
        /// found.
        /// </summary>
        public int ID { get; set; }
        public DateTimeOffset Create { get; set; }
        public DateTimeOffset? Start { get; set; }
        /// <summary>
        /// End is not nullable while Start is, so an entry can have an end time without a start
        /// time.
        /// </summary>
        public DateTimeOffset End { get; set; }
        public string Company { get; set; }
        public string Username { get; set; }
        public string ClientAddress { get; set; }
        public string ClientDeviceID { get; set; }
        public string ControllerMethod { get; set; }
        public string RequestUri { get; set; }
        public string Module { get; set; }
        public string InputData { get; set; }
        public string OutputData { get; set; }
        public string Exception { get; set; }

        // The list view: a copy without the request and response bodies
        public RequestLogEntry CloneWithoutDetails()
        {
            // MemberwiseClone makes a shallow copy, so setting the copy's two body properties
            // leaves the stored entry unchanged; Exception and the other fields stay on the copy.
            RequestLogEntry le = (RequestLogEntry)MemberwiseClone();
            le.InputData = null;
            le.OutputData = null;
            return le;
        }
    }

    public class RequestStatistics
    {
        public string Module { get; set; }
        public string ControllerMethod { get; set; }
        public double TotalProcessingTimeMillis { get; set; }
        public int TotalNumberOfCalls { get; set; }
        public int ErrorCount { get; set; }
        public double AverageProcessingTimeMillis { get; set; }
    }
}
