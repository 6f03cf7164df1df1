// Stand-in for the maker's BxServiceLib library, which cannot be had: written from the broker's
// calls only. RESTLib makes a plain HTTP GET.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace BxServiceLib.Base
{
    public static class RESTLib
    {
        private const int myTimeoutMilliseconds = 10000;

        /// <summary>
        /// Sends an HTTP GET to url and returns the response body. Throws when nothing answers
        /// within 10 seconds or the status is not a success. When user is not null, Basic
        /// credentials are sent. The stand-in does not use the flag (the broker passes false).
        /// </summary>
        public static string HttpGet(string url, bool flag, string user, string password)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = myTimeoutMilliseconds;
            request.ReadWriteTimeout = myTimeoutMilliseconds;
            if (user != null)
            {
                string token = Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + (password ?? string.Empty)));
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + token;
            }

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                int status = (int)response.StatusCode;
                if (status < 200 || status > 299)
                {
                    throw new WebException("HTTP GET " + url + " answered with status " + status, WebExceptionStatus.ProtocolError);
                }
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
