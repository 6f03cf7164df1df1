/*
 * Constant header names and separators used in request handling. The invoker reads the device and
 * process headers and writes the processing-time, exception and stack-trace headers.
 */
namespace BxServiceBroker
{
    public class ServerClientCommonHTTP
    {
        public const string COMPANYUSERSEPARATOR = "\\";
        public const string COMPANYTOKENSEPARATOR = "@";

        public const string HEADER_DEVICEID = "X-Device-ID";
        public const string HEADER_DEVICENAME = "X-Device-Name";
        public const string HEADER_EXCEPTIONMESSAGE = "ExceptionMessage";
        public const string HEADER_STACKTRACE = "StackTrace";
        public const string HEADER_PROCESSINGTIME = "X-ProcessingTime";
        public const string HEADER_PROCESSID = "X-Process-ID";
        public const string HEADER_PROCESSUSER = "X-Process-User";

    }
}
