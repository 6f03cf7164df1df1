/*
 * Exposes the broker's admin operations as Web API controllers. Each controller is a thin
 * pass-through to the IModuleManager held by the configuration's dependency resolver.
 * AdminApiController carries the AdminPassword filter, so the password check runs before any
 * action of a derived controller. A failed check sets a 401 response, which ends the request
 * before the action runs. The controllers resolve the manager on each access rather than storing
 * it.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using BxServiceBroker.Admin.Data;
using BxServiceBrokerWebAPIBase;

namespace BxServiceBroker.Admin.WebAPI
{
    // Every admin call answers 401 unless the BXADMINPWD cookie passes CheckPassword
    public class AdminPasswordAttribute : AuthorizationFilterAttribute
    {
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            IModuleManager moduleManager = (IModuleManager)actionContext.ControllerContext.Configuration.DependencyResolver.GetService(typeof(IModuleManager));
            // GetAdminPasswordCookie yields an empty string when the cookie is absent, so
            // CheckPassword always receives a non-null value.
            if (!moduleManager.CheckPassword(BasicAuthenticationMessageHandler.GetAdminPasswordCookie(actionContext.Request)))
                actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Unauthorized);
        }
    }

    // The broker's module manager, from its Unity container (the dependency resolver)
    [AdminPassword]
    public abstract class AdminApiController : ApiController
    {
        protected IModuleManager ModuleManager
        {
            // The container registers one module manager instance, so every access returns the
            // same object.
            get { return (IModuleManager)Configuration.DependencyResolver.GetService(typeof(IModuleManager)); }
        }
    }

    public class Admin_StatusController : AdminApiController
    {
        public StatusInfo Get()
        {
            return ModuleManager.GetStatusInfo();
        }
    }

    public class Admin_TasksController : AdminApiController
    {
        public IList<ActionTaskInfo> Get()
        {
            return ModuleManager.RunningTasksInfo;
        }

        public void Delete(string id)
        {
            ModuleManager.KillTaskByID(id);
        }
    }

    public class Admin_PoolsController : AdminApiController
    {
        public IList<PoolInfo> Get()
        {
            return ModuleManager.PoolsInfo;
        }
    }

    public class Admin_AccessTokensController : AdminApiController
    {
        public IList<AccessTokenInfo> Get()
        {
            return ModuleManager.AccessTokensInfo;
        }

        public HttpResponseMessage Delete(string company, string accessToken)
        {
            // company and accessToken are not part of the route template, so they are bound from
            // the query string; a false result from QuitClient becomes 404.
            return Request.CreateResponse(ModuleManager.QuitClient(company, accessToken) ? HttpStatusCode.OK : HttpStatusCode.NotFound);
        }
    }

    public class Admin_LogsController : AdminApiController
    {
        /// <summary>
        /// A GET without an id picks this action, with limit defaulting to 100 unless the query
        /// string gives another value; with an id in the route, GetLog is chosen instead.
        /// </summary>
        public IList<RequestLogEntry> GetLogs(int limit = 100)
        {
            return ModuleManager.GetLogsReverseOrder(limit);
        }

        public HttpResponseMessage GetLog(int id)
        {
            RequestLogEntry entry = ModuleManager.GetLog(id);
            return entry == null ? Request.CreateResponse(HttpStatusCode.NotFound) : Request.CreateResponse(HttpStatusCode.OK, entry);
        }
    }

    public class Admin_StatisticsController : AdminApiController
    {
        public List<RequestStatistics> Get()
        {
            return ModuleManager.GetPageStatitics();
        }
    }

    public class Admin_ModulesController : AdminApiController
    {
        public string Post(ModuleInfo module)
        {
            ModuleManager.InstallModule(module);
            return module.ModuleName;
        }

        public void Delete(string id)
        {
            ModuleManager.RemoveModule(id);
        }
    }
}
