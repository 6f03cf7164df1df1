/*
 * Web API trace writer that fills a TraceRecord through the supplied callback. It sends every
 * record except Info to NLog at Error level and also writes it to the console.
 */
using System;
using System.Net.Http;
using System.Web.Http.Tracing;

namespace BxServiceBroker
{
    public class SimpleTracer : ITraceWriter
    {
        NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public void Trace(HttpRequestMessage request, string category, TraceLevel level, Action<TraceRecord> traceAction)
        {
            TraceRecord record = new TraceRecord(request, category, level);
            traceAction(record);
            WriteTrace(record);
        }

        protected void WriteTrace( TraceRecord rec )
        {
            // Only Info is dropped, so Debug records are written too and logged as errors.
            if (rec.Level == TraceLevel.Info)
                return;
            // Puts the level first, giving "[Warn] operator;operation;message" followed by the
            // category.
            string mess = string.Format("[{3}] {0};{1};{2}",
                rec.Operator,
                rec.Operation,
                rec.Message,
                rec.Level);
            logger.Error(mess + " " + rec.Category);
            Console.WriteLine(mess + " " + rec.Category );
        }
    }
}
