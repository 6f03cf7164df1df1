/*
 * Wraps Web API action invocation with per-request bookkeeping, licence checks and a per-company
 * limit on concurrent write actions. InvokeActionAsync builds an ActionTaskInfo from the request
 * and reports it to the ModuleManager through TaskStarted and TaskEnded. It answers unlicensed
 * calls with 401. Writing actions take a slot in the company's pool entry; when all slots are in
 * use they queue in arrival order and wait on the entry's waitLock until a finishing call pulses
 * it. A faulted action task becomes a 500 response carrying the message and stack trace, and a
 * base message containing [RESTARTSERVER] ends the process.
 */
using BxServiceBroker.Admin.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;

namespace BxServiceBroker
{
    public class MyApiControllerActionInvoker : ApiControllerActionInvoker
    {
        protected ModuleManager myModuleManager;
        /// <summary>
        /// myKillTimeSeconds sets TaskMaxDuration for ordinary actions, and myKillLongTimeSeconds
        /// for long actions whose attribute gives no duration. myConcurrentTasks is the slot count
        /// per company pool, and zero or less turns pooling off.
        /// </summary>
        protected int myKillTimeSeconds, myKillLongTimeSeconds, myConcurrentTasks;
        private static NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public MyApiControllerActionInvoker( ModuleManager modMan, int killTimeSeconds, int killLongTimeSeconds, int concurrentTasks )
        {
            myModuleManager = modMan;
            myKillTimeSeconds = killTimeSeconds;
            myKillLongTimeSeconds = killLongTimeSeconds;
            myConcurrentTasks = concurrentTasks;
        }

        bool TestCheckLicenseDelegate( ActionTaskInfo ti ) { return true; }

        /// <summary>
        /// Returns false with a message when ModuleManager.CheckLicense refuses or throws. An out
        /// number of -999 means the user holds no licence; any other value is reported as the
        /// connection limit.
        /// </summary>
        public bool CheckAuthenticationAndLicensing( System.Reflection.Assembly assmodule, ActionTaskInfo ti, out string message)
        {
            string module = ti.Module;

            try
            {
                int num;
                if (!myModuleManager.CheckLicense(module, ti, out num))
                {
                    if (num == -999)
                    {
                        message = string.Format("User is not licensed : user={0} terminal={1}/{2}/{3} company={4}", ti.Username, ti.ClientAddress, ti.ClientDeviceID, ti.ClientDeviceName, ti.Company);
                    }
                    else
                    {
                        // Negative limits are shown as 0: num 3 prints "maximum 3", num -1 prints
                        // "maximum 0".
                        message = string.Format("User/terminal is over the maximum {0} concurrent connections: user={1} terminal={2}/{3}/{4} company={5}", num < 0 ? 0 : num, ti.Username, ti.ClientAddress, ti.ClientDeviceID, ti.ClientDeviceName, ti.Company);
                    }
                    return false;
                }
            }
            catch (Exception e)
            {
                // An exception from the check becomes a refusal with its message instead of
                // propagating.
                message = "License/access check: " + e.Message;
                return false;
            }

            message = null;
            return true;
        }

        /// <summary>
        /// Ends the whole process with exit code 502 when the innermost exception's message
        /// contains the [RESTARTSERVER] marker; any other exception is left alone.
        /// </summary>
        public void CheckExitRestartCondition( Exception e )
        {
            string errorMessage = e.GetBaseException() == null ? null : e.GetBaseException().Message;
            if (errorMessage != null && errorMessage.Contains("[RESTARTSERVER]"))
            {
                Logger.Error("Server Exit requested by exception " + e.GetBaseException().ToString());
                System.Environment.Exit(502);
            }
        }

        /// <summary>
        /// Returns either a completed 401 or 500 task built here or the base invoker's own task.
        /// The finally block releases a pool slot or queue place and calls TaskEnded, whether the
        /// action succeeds, throws or is refused.
        /// </summary>
        public override System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> InvokeActionAsync( HttpActionContext actionContext, CancellationToken cancellationToken )
        {
            ActionTaskInfo ti = null;
            Task<HttpResponseMessage> task = null;
            // Stays null for unpooled calls, which is how the finally block knows whether a slot
            // or queue place must be released.
            ModuleManager.PoolEntry pe = null;

            try
            {
                string lang = GetLanguageFromRequest(actionContext.ControllerContext.Request);
                // Controller and action joined with a dot, such as Orders.Post; used as both
                // TaskName and Page.
                string page = actionContext.ControllerContext.ControllerDescriptor.ControllerName + "." + actionContext.ActionDescriptor.ActionName;

                //
                // test if action definition includes admissible attributes
                //
                bool toExecSeriallyOnPool = false;
                // The Post/Put flag is set by HttpPost or HttpPut alone; the read-only exclusion
                // is applied afterwards.
                bool isResActionPostOrPutButNotRO = false, isReadOnly = false, isReadWrite = false, isLongTransaction = false;
                int transactionSeconds = 0;
                // Attributes are scanned only when pooling is on; otherwise every call runs
                // unpooled and gets the ordinary kill time, since isLongTransaction stays false.
                if (myConcurrentTasks > 0)
                {
                // Matches the controller method by name and by the exact sequence of parameter
                // names and types, which picks the right overload; the attributes of every match
                // feed the flags.
                foreach (var mi in actionContext.ControllerContext.ControllerDescriptor.ControllerType.GetMethods())
                {
                    if (mi.Name == actionContext.ActionDescriptor.ActionName)
                    {
                        ParameterInfo[] mpi = mi.GetParameters();
                        Collection<HttpParameterDescriptor> adpi = actionContext.ActionDescriptor.GetParameters();
                        if (mpi.Length == adpi.Count)
                        {
                            bool paramsEq = true;
                            for (int j = 0; j < mpi.Length; j++)
                            {
                                if (mpi[j].Name != adpi[j].ParameterName || mpi[j].ParameterType != adpi[j].ParameterType)
                                {
                                    paramsEq = false;
                                    break;
                                }
                            }
                            if (paramsEq)
                            {
                                // Inherited attributes are ignored, and the exact type comparison
                                // means subclasses of these attributes are not recognised.
                                object[] attribs = mi.GetCustomAttributes(false);
                                foreach (var attrib in attribs)
                                {
                                    if (attrib.GetType() == typeof(HttpPostAttribute))
                                        isResActionPostOrPutButNotRO = true;
                                    else if (attrib.GetType() == typeof(HttpPutAttribute))
                                        isResActionPostOrPutButNotRO = true;
                                    else if (attrib.GetType() == typeof(BxServiceCommon.BXReadOnlyActionAttribute))
                                        isReadOnly = true;
                                    else if (attrib.GetType() == typeof(BxServiceCommon.BXReadWriteActionAttribute))
                                        isReadWrite = true;
                                    else if (attrib.GetType() == typeof(BxServiceCommon.BXLongActionAttribute))
                                    {
                                        isLongTransaction = true;
                                        // A Duration of 0 falls back to myKillLongTimeSeconds when
                                        // TaskMaxDuration is set below.
                                        transactionSeconds = ((BxServiceCommon.BXLongActionAttribute)attrib).Duration;
                                    }

                                }
                            }
                        }
                    }
                }
                // Pooled when the action is POST or PUT without BXReadOnlyAction, or carries
                // BXReadWriteAction. A POST marked read-only runs unpooled; a GET marked
                // read-write is pooled.
                toExecSeriallyOnPool = (isResActionPostOrPutButNotRO & !isReadOnly) | isReadWrite;
                }

                // The managed thread id becomes the call's ID and is the key used in the pool's
                // running set and queue. TaskMaxDuration: a long action with Duration 600 gets
                // 600, a long action with 0 gets myKillLongTimeSeconds, and anything else gets
                // myKillTimeSeconds.
                ti = new ActionTaskInfo()
                {
                    ID = Thread.CurrentThread.ManagedThreadId.ToString(),
                    TaskName = page,
                    Company = GetCompanyFromRequest(actionContext.ControllerContext.Request),
                    Username = GetUserFromRequest(actionContext.ControllerContext.Request),
                    AccessToken = GetAccessTokenFromRequest(actionContext.ControllerContext.Request),
                    ClientAddress = GetClientIpAddress(actionContext.ControllerContext.Request),
                    ClientDeviceID = GetClientDeviceID(actionContext.ControllerContext.Request),
                    ClientDeviceName = GetClientDeviceName(actionContext.ControllerContext.Request),
                    ClientProcessID = GetClientProcessID(actionContext.ControllerContext.Request),
                    ClientProcessUser = GetClientProcessUser(actionContext.ControllerContext.Request),
                    Create = DateTimeOffset.Now,
                    RequestUri = actionContext.Request.RequestUri.PathAndQuery,
                    Page = page,
                    Module = actionContext.ControllerContext.ControllerDescriptor.ControllerType.Assembly.FullName,
                    Language = lang,
                    TaskState = TaskState.Received,
                    TaskMaxDuration = (isLongTransaction ? (transactionSeconds != 0 ? transactionSeconds : myKillLongTimeSeconds) : myKillTimeSeconds)
                };
                ti.SetThread(Thread.CurrentThread);
                // The UI culture follows the first Accept-Language value so that localised
                // resources match the client; CultureInfo throws for a tag it does not know.
                if (!String.IsNullOrEmpty(lang))
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(lang);

                //
                // Log input data
                //
                if (this.myModuleManager.LogInputOutputData)
                    ti.InputData = actionContext.Request.Content.ReadAsStringAsync().Result;

                // Registered before the licence check, so refused calls are counted too and are
                // ended in the finally block.
                myModuleManager.TaskStarted(ti);

                //
                // check license and authentication
                //
                string licensingError = null;
                if (!CheckAuthenticationAndLicensing(actionContext.ControllerContext.ControllerDescriptor.ControllerType.Assembly, ti, out licensingError))
                {
                    // The 401 is handed back as an already completed task. The message is
                    // URI-escaped into the ExceptionMessage header because a raw header value
                    // cannot hold arbitrary characters.
                    Task<HttpResponseMessage> t = new Task<HttpResponseMessage>(() =>
                     {
                         HttpResponseMessage resp = new HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized)
                         {
                             Content = new StringContent(licensingError),
                             ReasonPhrase = licensingError
                         };
                         resp.Headers.Add("ExceptionMessage", Uri.EscapeDataString(licensingError));
                         return resp;
                     });
                    t.RunSynchronously();
                    return t;
                }

                try
                {
                    //
                    // Check if exceeds max concurrent on pool
                    //
                    if (toExecSeriallyOnPool)
                    {
                        // Waiting marks the call as not yet holding a slot; the loop below runs
                        // until it reaches Running.
                        ti.TaskState = TaskState.Waiting;
                        // The pool is chosen by the BX_DATABASE request property, the same value
                        // that supplies Company.
                        string company = actionContext.Request.Properties["BX_DATABASE"].ToString();
                        if (string.IsNullOrEmpty(company))
                        {
                            ti.Exception = "RequestContext: DATABASE not specified";
                            throw new Exception("RequestContext: DATABASE not specified");
                        }
                        // Each company needs an existing entry in ModuleManager.Pools; a missing
                        // entry fails the call.
                        if (!myModuleManager.Pools.TryGetValue(company, out pe))
                        {
                            ti.Exception = "Pool entry not found";
                            throw new Exception("Pool entry not found");
                        }
                        lock (pe.entryLock)
                        {
                            // Takes a slot at once while fewer than myConcurrentTasks calls are
                            // running. With a limit of 2 and two calls running, this call is
                            // queued instead.
                            if (pe.runningTasks.Count < myConcurrentTasks)
                            {
                                pe.runningTasks.Add(ti.ID, ti.ID);
                                ti.TaskState = TaskState.Running;
                            }
                            else
                                pe.queuedTasks.Enqueue(ti.ID);
                        }

                        // Only the call at the head of the queue may take a freed slot, which
                        // keeps admission in arrival order.
                        while (ti.TaskState != TaskState.Running)
                        {
                            // held from the check to the wait, so that a finishing call cannot pulse in between
                            lock (pe.waitLock)
                            {
                                lock (pe.entryLock)
                                {
                                    if( pe.runningTasks.Count < myConcurrentTasks) 
                                        if (pe.queuedTasks.Peek() == ti.ID)
                                        {
                                            pe.queuedTasks.Dequeue();
                                            pe.runningTasks.Add(ti.ID, ti.ID);
                                            ti.TaskState = TaskState.Running;
                                        }
                                }
                                // if this call not yet executed, wait for someone to finish and check it
                                if (ti.TaskState != TaskState.Running)
                                {
                                    // Monitor.Wait gives up waitLock while sleeping and takes it
                                    // back before the loop checks again; PulseAll wakes every
                                    // waiter, but only the head of the queue proceeds.
                                    Monitor.Wait(pe.waitLock);
                                }
                            }
                        }
                        // Start is stamped once the slot is won, so the span from Create to Start
                        // is the time spent queued.
                        ti.Start = DateTimeOffset.Now;
                        task = base.InvokeActionAsync(actionContext, cancellationToken);
                    }
                    else
                    {
                        //
                        // Normal request
                        //
                        ti.Start = DateTimeOffset.Now;
                        ti.TaskState = TaskState.Executing;
                        task = base.InvokeActionAsync(actionContext, cancellationToken);
                    }

                    bool lockTaken = false;
                    try
                    {
                        // TryEnter with no timeout never blocks: if another thread holds ti's
                        // monitor, the Completed state is not set.
                        Monitor.TryEnter(ti, ref lockTaken);
                        if (lockTaken)
                        {
                            ti.TaskState = TaskState.Completed;
                        }
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(ti);
                        }
                    }
                }
                catch (ThreadInterruptedException)
                {
                    // An interrupt or abort while waiting or running is logged and rethrown as a
                    // plain exception, and the finally block still frees the call's pool place.
                    Logger.Warn("Thread interrupted (by process kill), request: {0}", ti.RequestUri);
                    ti.Exception = "Thread interrupted (by process kill)";
                    throw new Exception("Thread interrupted by process kill");
                }
                catch (ThreadAbortException)
                {
                    Logger.Warn("Thread aborted (by process kill), request: {0}", ti.RequestUri);
                    ti.Exception = "Thread aborted (by process kill)";
                    throw new Exception("Thread aborted by process kill");
                }

                // Output is captured only when logging is on and the task has not faulted; reading
                // Result blocks until the action finishes.
                if (this.myModuleManager.LogInputOutputData && task.Status != TaskStatus.Faulted)
                    ti.OutputData = task == null || task.Result == null || task.Result.Content == null ? "" : task.Result.Content.ReadAsStringAsync().Result;
                // ti.Exception keeps the full text of the innermost exception for the task log.
                if (task.Exception != null && task.Exception.GetBaseException() != null)
                {
                    Exception ae = task.Exception.GetBaseException();
                    ti.Exception = ae.ToString();
                }
            }
            finally
            {
                //
                // Check if started just one and notify others
                //
                if (pe != null)
                {
                    lock (pe.entryLock)
                    {
                        pe.runningTasks.Remove(ti.ID);
                        // a call killed while queued leaves the queue, else the calls behind it would wait forever
                        if (pe.queuedTasks.Contains(ti.ID))
                        {
                            // Rebuilds the queue without this ID and keeps the others in their
                            // original order.
                            string[] others = pe.queuedTasks.Where(id => id != ti.ID).ToArray();
                            pe.queuedTasks.Clear();
                            foreach (string id in others) pe.queuedTasks.Enqueue(id);
                        }
                    }
                    // Pulses after entryLock is released and wakes every waiter, so the new head
                    // of the queue can claim the freed slot.
                    lock (pe.waitLock)
                        Monitor.PulseAll(pe.waitLock);
                }

                myModuleManager.TaskEnded(ti);
                try
                {
                    // Adds the elapsed time to successful responses; any failure here is swallowed
                    // so it cannot replace the real result.
                    if (task != null && task.Status != TaskStatus.Faulted && task.Result != null)
                        task.Result.Headers.Add(ServerClientCommonHTTP.HEADER_PROCESSINGTIME, ti.ElapsedMilliseconds.ToString());
                }
                catch { }
            }   //finally

            // Thread.ResetAbort cancels the pending abort on this thread so that the error
            // response below can still be returned.
            if (task.Exception != null && task.Exception.GetBaseException() is ThreadAbortException )
            { 
                Thread.ResetAbort();
            }

            //
            // Error processing
            //
            if (task.Exception != null && task.Exception.GetBaseException() != null)
            {
                // The innermost exception supplies the 500 body and headers; ReasonPhrase stays
                // the fixed word Error.
                Exception ae = task.Exception.GetBaseException();
                Logger.Error(ae.ToString());
                Task<HttpResponseMessage> t = new Task<HttpResponseMessage>(() =>
                {
                    HttpResponseMessage resp = new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError)
                    {
                        Content = new StringContent(ae.Message),
                        ReasonPhrase = "Error"
                    };
                    // Message and stack trace are URI-escaped so that they fit into header values.
                    resp.Headers.Add(ServerClientCommonHTTP.HEADER_EXCEPTIONMESSAGE, Uri.EscapeDataString(ae.Message));
                    resp.Headers.Add(ServerClientCommonHTTP.HEADER_STACKTRACE, Uri.EscapeDataString(ae.StackTrace));
                    return resp;
                });
                t.RunSynchronously();
                // Checked after the 500 is built; when the marker is present the process exits
                // before the response is returned.
                this.CheckExitRestartCondition(task.Exception);
                return t;
            }

            return task;
        }



        /// <summary>
        /// Reads the client address from the ASP.NET context when web-hosted, otherwise from the
        /// WCF remote endpoint property used by self-hosting; returns null when neither is present.
        /// </summary>
        public static string GetClientIpAddress(HttpRequestMessage request)
        {
            if (request.Properties.ContainsKey("MS_HttpContext"))
            {
                return ((System.Web.HttpContextWrapper)request.Properties["MS_HttpContext"]).Request.UserHostAddress;
            }
            else if ( request.Properties.ContainsKey( System.ServiceModel.Channels.RemoteEndpointMessageProperty.Name ) )
            {
                System.ServiceModel.Channels.RemoteEndpointMessageProperty prop = (System.ServiceModel.Channels.RemoteEndpointMessageProperty)request.Properties[System.ServiceModel.Channels.RemoteEndpointMessageProperty.Name];
                return prop.Address;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first value of the device-name header, or null when it is absent; the key is
        /// matched by ordinal comparison, so case matters.
        /// </summary>
        public static string GetClientDeviceName(HttpRequestMessage request)
        {
            var header = request.Headers.FirstOrDefault(x => x.Key == ServerClientCommonHTTP.HEADER_DEVICENAME);
            if (header.Key == null || header.Value == null) return null;
            return header.Value.FirstOrDefault();
        }

        /// <summary>
        /// Same lookup as the device name, for the device-id header.
        /// </summary>
        public static string GetClientDeviceID(HttpRequestMessage request)
        {
            var header = request.Headers.FirstOrDefault(x => x.Key == ServerClientCommonHTTP.HEADER_DEVICEID);
            if (header.Key == null || header.Value == null) return null;
            return header.Value.FirstOrDefault();
        }

        /// <summary>
        /// Same lookup for the client process id header.
        /// </summary>
        public static string GetClientProcessID(HttpRequestMessage request)
        {
            var header = request.Headers.FirstOrDefault(x => x.Key == ServerClientCommonHTTP.HEADER_PROCESSID);
            if (header.Key == null || header.Value == null) return null;
            return header.Value.FirstOrDefault();
        }

        /// <summary>
        /// Same lookup for the client process user header.
        /// </summary>
        public static string GetClientProcessUser(HttpRequestMessage request)
        {
            var header = request.Headers.FirstOrDefault(x => x.Key == ServerClientCommonHTTP.HEADER_PROCESSUSER);
            if (header.Key == null || header.Value == null) return null;
            return header.Value.FirstOrDefault();
        }

        /// <summary>
        /// Returns the BX_DATABASE request property as text, or an empty string when the property
        /// is missing.
        /// </summary>
        public static string GetCompanyFromRequest(HttpRequestMessage request)
        {
            if (request.Properties.ContainsKey("BX_DATABASE"))
                return request.Properties["BX_DATABASE"].ToString();
            else 
                return "";
        }

        /// <summary>
        /// Returns the BX_USER request property, or an empty string when it is missing.
        /// </summary>
        public static string GetUserFromRequest(HttpRequestMessage request)
        {
            if (request.Properties.ContainsKey("BX_USER"))
                return request.Properties["BX_USER"].ToString();
            else 
                return "";
        }

        /// <summary>
        /// Takes the first Accept-Language entry in header order and ignores quality weights, so
        /// "de-CH, en;q=0.8" gives de-CH; with no entries the result is empty.
        /// </summary>
        public static string GetLanguageFromRequest(HttpRequestMessage request)
        {
            foreach (var media in request.Headers.AcceptLanguage)
            {
                return media.Value;
            }
            return "";
        }

        /// <summary>
        /// Returns the BX_ACCESSTOKEN request property, or an empty string when it is missing.
        /// </summary>
        public static string GetAccessTokenFromRequest(HttpRequestMessage request)
        {
            if (request.Properties.ContainsKey("BX_ACCESSTOKEN"))
                return request.Properties["BX_ACCESSTOKEN"].ToString();
            else
                return "";
        }
    }
}
