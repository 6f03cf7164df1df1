/*
 * Supplies a test module for the broker: TestModuleEntry records each lifecycle call in a shared
 * static list, answers licence and access questions with fixed rules, and keeps the connection
 * manager it is handed. TestController exposes that list and endpoints that throw, sleep or report
 * authentication, while WmsTestController returns a built item and a ping.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Web.Http;
using BxServiceBrokerWebAPIBase;
using BxServiceCommon;
using Microsoft.Practices.Unity;

namespace TestModule
{
    // The module's entry: the broker calls these by name, and asks it for licences
    public class TestModuleEntry : IWebAPIModuleAccessChecker
    {
        /// <summary>
        /// Static so every instance appends to one list; GetCalls returns this same list, so
        /// callers see entries in the order the lifecycle methods were called.
        /// </summary>
        public static List<string> Calls = new List<string>();
        public static IWebAPIConnectionManager ConnectionManager;

        /// <summary>
        /// Logs True or False for whether the database list contains TESTDB; a null list throws.
        /// </summary>
        public void Initialize(IUnityContainer container, string databases) { Calls.Add("Initialize:" + databases.Contains("TESTDB")); }
        public void SetPorts(int port, int sslPort) { Calls.Add("SetPorts:" + port + "/" + sslPort); }
        public void SetConnectionManager(IWebAPIConnectionManager manager) { ConnectionManager = manager; Calls.Add("SetConnectionManager"); }
        public void BrokerReady(IUnityContainer container) { Calls.Add("BrokerReady"); }

        // LIC_A, LIC_B, LIC_C: one connection at a time; LICUSER: only the user "licensed"
        public Dictionary<string, int> GetMaxConcurrentConnectionsWithSystemId(string company, string installationNumber, string systemNumber)
        {
            return new Dictionary<string, int>() { { "LIC_A", 1 }, { "LIC_B", 1 }, { "LIC_C", 1 }, { "LICUSER", -999 } };
        }

        /// <summary>
        /// Any company other than the empty string passes, so a null company also passes.
        /// </summary>
        public bool CheckCompany(IActionTaskInfoAccess ti) { return ti.Company != ""; }
        // The licence a call needs is named by the client's device name header
        public string GetModule(IActionTaskInfoAccess ti) { return ti.ClientDeviceName; }
        /// <summary>
        /// Exact, case-sensitive match on the username.
        /// </summary>
        public bool CheckAccess(IActionTaskInfoAccess ti) { return ti.Username == "licensed"; }
    }

    public class TestController : ApiController
    {
        public string Get() { return "hello"; }

        [Route("api/test/do/calls")]
        public List<string> GetCalls() { return TestModuleEntry.Calls; }

        [Route("api/test/do/fail")]
        public string GetFail() { throw new InvalidOperationException("test failure"); }

        [Route("api/test/do/authenticated")]
        public string GetAuthenticated() { return Thread.CurrentPrincipal.Identity.IsAuthenticated.ToString(); }

        /// <summary>
        /// Unlike the fail route, this throws a plain Exception whose message starts with the
        /// RESTARTSERVER marker.
        /// </summary>
        [Route("api/test/do/restart")]
        public string GetRestart() { throw new Exception("[RESTARTSERVER] test"); }

        [Route("api/test/sleep/{seconds}")]
        public string GetSleep(int seconds) { Thread.Sleep(seconds * 1000); return "slept"; }

        [HttpPost, Route("api/test/write/{seconds}")]
        public string Write(int seconds, [FromBody] string data) { Thread.Sleep(seconds * 1000); return data + " written"; }

        /// <summary>
        /// Same delay as Write, but this carries BXReadOnlyAction and reads no body.
        /// </summary>
        [HttpPost, BXReadOnlyAction, Route("api/test/read/{seconds}")]
        public string Read(int seconds) { Thread.Sleep(seconds * 1000); return "read"; }
    }

    public class Item
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class WmsTestController : ApiController
    {
        /// <summary>Item from the XML comments</summary>
        [WebAPIDescription("Gets one item"), Route("api/wms/items/{id}")]
        public Item GetItem(int id) { return new Item() { Id = id, Name = "item" + id }; }

        [AllowAnonymous, Route("api/wms/ping")]
        public string GetPing() { return "pong"; }
    }
}
