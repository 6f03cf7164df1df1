/*
 * Records request outcomes in two named NLog loggers and in an in-memory buffer of the most recent
 * 100 entries, exposed through RequestLog. LogAccess turns a finished ActionTaskInfo into an entry
 * with a sequential ID. LogError builds an entry from a raw request and response.
 */
using BxServiceBroker.Admin.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;

namespace BxServiceBroker
{
    public class RequestLogger
    {
        protected const string ACCESSLOGNAME = "AccessLog";
        protected const string ERRORLOGNAME = "ErrorLog";
        /// <summary>
        /// Buffer capacity: adding the 101st entry drops the oldest one.
        /// </summary>
        protected const int MEMORYRECORDS_NUM = 100;

        protected NLog.Logger myAccessLogger = NLog.LogManager.GetLogger(ACCESSLOGNAME);
        protected NLog.Logger myErrorLogger = NLog.LogManager.GetLogger(ERRORLOGNAME);

        public List<RequestLogEntry> myRequestLogMemoryBuffer;
        /// <summary>
        /// Returns the same list object as the public field, so readers see later additions and
        /// removals.
        /// </summary>
        public IList<RequestLogEntry> RequestLog { get { return myRequestLogMemoryBuffer; } }

        private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Starts at 1 and rises with each access entry; error entries are given no ID here.
        /// </summary>
        protected int myRequestLogCurrentID = 1;

        public RequestLogger()
        {
            this.myRequestLogMemoryBuffer = new List<RequestLogEntry>();
        }

        protected void AddLog( RequestLogEntry le )
        {
            // Drops the oldest entry before adding, which keeps the count at 100 or fewer.
            if (this.myRequestLogMemoryBuffer.Count >= MEMORYRECORDS_NUM)
                this.myRequestLogMemoryBuffer.RemoveAt(0);
            this.myRequestLogMemoryBuffer.Add(le);
        }

        public void LogAccess( ActionTaskInfo ti, DateTimeOffset now, double totalElapsedMillisecs, double runningElapsedMillisecs )
        {
            RequestLogEntry le = CreateRequestLogEntryFromTaskInfo(ti, now);
            // Time shows total milliseconds, then running milliseconds, as passed in by the
            // caller.
            myAccessLogger.Log(NLog.LogLevel.Info, string.Format("Page={0}, Uri={1}, Time={2}/{3} ms, Company={4}, User={5}, Client={6}, ClientDevice={7}",
                ti.Page, ti.RequestUri, totalElapsedMillisecs, runningElapsedMillisecs, ti.Company, ti.Username, ti.ClientAddress, ti.ClientDeviceID));
            this.AddLog(le);
        }

        public void LogError( HttpRequestMessage request, HttpResponseMessage response )
        {
            RequestLogEntry le = CreateRequestLogEntryFromRequest(request, response);
            string message = string.Format("Page={0}, Message={1}, Client={2}, ClientDeviceID={3}", le.RequestUri, le.OutputData, le.ClientAddress, le.ClientDeviceID  );
            // The same text goes to the ErrorLog logger at Info level and to this class's own
            // logger at Error level.
            myErrorLogger.Log(NLog.LogLevel.Info, message );
            logger.Error(message);
            this.AddLog( le );
        }

        protected RequestLogEntry CreateRequestLogEntryFromRequest(HttpRequestMessage request, HttpResponseMessage response)
        {
            // The response body is read by blocking and stored as both OutputData and Exception;
            // Start and End both take the current time.
            string responseData = response.Content == null ? null : response.Content.ReadAsStringAsync().Result;
            return new RequestLogEntry()
            {
                ClientAddress = MyApiControllerActionInvoker.GetClientIpAddress(request),
                ClientDeviceID = MyApiControllerActionInvoker.GetClientDeviceID(request),
                RequestUri = request.RequestUri.PathAndQuery,
                OutputData = responseData,
                Exception = responseData,
                Start = DateTimeOffset.Now,
                End = DateTimeOffset.Now,
            };
        }

        protected RequestLogEntry CreateRequestLogEntryFromTaskInfo(ActionTaskInfo ti, DateTimeOffset now)
        {
            return new RequestLogEntry()
            {
                Company = ti.Company,
                Username = ti.Username,
                ClientAddress = ti.ClientAddress,
                ClientDeviceID = ti.ClientDeviceID,
                ID = this.myRequestLogCurrentID++,
                Create = ti.Create,
                Start = ti.Start,
                End =  now,
                ControllerMethod = ti.Page,
                RequestUri = ti.RequestUri,
                Module = ti.Module,
                InputData = ti.InputData,
                OutputData = ti.OutputData,
                Exception = ti.Exception
            };
        }

    }
}
