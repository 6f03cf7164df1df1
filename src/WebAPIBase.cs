using System;
using System.Collections.Generic;
using BxServiceBroker.Admin.Data;

namespace BxServiceBrokerWebAPIBase
{
    // The caller of an action, as a module's licence checker sees it
    public interface IActionTaskInfoAccess
    {
        string Company { get; }
        string AccessToken { get; }
        string Username { get; }
        string ClientAddress { get; }
        string ClientDeviceID { get; }
        string ClientDeviceName { get; }
        string ClientProcessID { get; }
        string ClientProcessUser { get; }
    }

    // Implemented by modules; the broker calls it for each call of the module's actions
    public interface IWebAPIModuleAccessChecker
    {
        bool CheckCompany(IActionTaskInfoAccess taskInfo);
        string GetModule(IActionTaskInfoAccess taskInfo);
        bool CheckAccess(IActionTaskInfoAccess taskInfo);
    }

    // What the broker hands modules through SetConnectionManager
    public interface IWebAPIConnectionManager
    {
        bool QuitClient(string company, string accessToken);
    }

    // The broker's services for the welcome pages and the admin module
    public interface IModuleManager
    {
        StatusInfo GetStatusInfo();
        IList<ActionTaskInfo> RunningTasksInfo { get; }
        IList<PoolInfo> PoolsInfo { get; }
        IList<AccessTokenInfo> AccessTokensInfo { get; }
        IList<RequestLogEntry> GetLogsReverseOrder(int limit);
        RequestLogEntry GetLog(int id);
        List<RequestStatistics> GetPageStatitics();
        void KillTaskByID(string id);
        bool CheckPassword(string userPwd);
        bool QuitClient(string company, string accessToken);
        void InstallModule(ModuleInfo module);
        void RemoveModule(string module);
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class WebAPIDescription : Attribute
    {
        public string Text { get; set; }

        public WebAPIDescription(string text)
        {
            Text = text;
        }
    }
}
