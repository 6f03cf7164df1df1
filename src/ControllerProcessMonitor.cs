/*
 * Runs a housekeeping loop for the module manager. About every five seconds it kills tasks that
 * ran past their allowed duration, wakes threads waiting on pool locks, drops client connections
 * idle for five minutes, sends and saves feedback data, and refreshes each company's license
 * limits. Every check reads and changes state owned by the ModuleManager given to the constructor,
 * and access-token dictionaries are changed only while its AccessTokenLock is held. Run blocks the
 * calling thread until RequestStop signals the stop event. License and feedback work goes through
 * methods invoked by reflection, and exceptions from those calls are caught so the loop keeps
 * running.
 */
using System;
using System.Net.Sockets;
using System.Linq;
using System.Collections.Generic;
using System.Threading;

using Newtonsoft.Json;
using System.Diagnostics;

using BxLibCore;
using BxServiceBroker.Admin.Data;
using NLog;

namespace BxServiceBroker
{
  public class ControllerProcessMonitor
  {
    /// <summary>
    /// This field is static, so every instance shares it, and it is never reset: once RequestStop
    /// is called, any Run returns at the end of its current pass.
    /// </summary>
    private static ManualResetEvent myStopRequestEvent = new ManualResetEvent(false);

    protected ModuleManager myModuleManager;
    /// <summary>
    /// This is the pause between passes. A pass also takes as long as its checks, so the real
    /// period is longer than five seconds.
    /// </summary>
    protected const int CYCLE_MILLISECS = 5000;

    static private NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// This is compared with the minutes since a connection's lastAccess, so a connection idle
    /// exactly five minutes is already removed.
    /// </summary>
    private const int AUTOLOGOUT_MINUTES = 5;

    public ControllerProcessMonitor(ModuleManager modMan)
    {
      myModuleManager = modMan;
    }

    public void RequestStop()
    {
      myStopRequestEvent.Set();
    }

    /// <summary>
    /// WaitOne below is both the sleep and the stop check. It returns true as soon as the event is
    /// set, so a stop requested mid-pass ends the loop after that pass's remaining checks, and a
    /// stop requested during the wait ends it at once.
    /// </summary>
    public void Run()
    {
      while (true)
      {
        // Check all running tasks and kill them, if they won't terminate.
        CheckRunawayProcessesAndKill();

        // Let the thread pool resource manager know that time has passed. Its up to him
        // to answer that question.
        CheckPools();

        // Check client connections and disconnect unused ones
        CheckAccessTokens();

        // Send feedback data if due
        CheckFeedbackStatus();

        // Save wms feedback data
        CheckWmsFeedbackStatus();

        // Check for license updates: get all active licenses and update tokens
        UpdateLicences();

        // Check for webapi module license updates and reload if necessary
        UpdateWebApiLicenses();

        // check if we should stop processing
        var shouldStop = myStopRequestEvent.WaitOne(CYCLE_MILLISECS);
        if (shouldStop)
        {
          return;
        }
      }
    }

    /// <summary>
    /// Each registered update action is called once per pass. An exception from one action is
    /// swallowed so the remaining actions still run.
    /// </summary>
    private void UpdateWebApiLicenses()
    {
      foreach (var action in myModuleManager.WebApiTokenUpdateCalls)
      {
        try
        {
          action();
        }
        catch (Exception)
        {
        }
      }
    }

    /// <summary>
    /// For each company and license-handler type whose last check is older than its interval, this
    /// asks the handler for per-module connection limits and applies them to the company's access
    /// tokens. A company without an AccessTokens entry gets no new timing, so it is tried again on
    /// the next pass. New timings are collected and written back after the loops, because assigning
    /// into LicenseCheckTimings while enumerating its keys would invalidate the enumeration.
    /// </summary>
    private void UpdateLicences()
    {
      var changedTimings = new List<Tuple<string, Type, Tuple<DateTime, TimeSpan>>>();
      foreach (var company in myModuleManager.LicenseCheckTimings.Keys)
      {
        foreach (var moduleType in myModuleManager.LicenseCheckTimings[company].Keys)
        {
          var checktimeTuple = myModuleManager.LicenseCheckTimings[company][moduleType];
          var lastChecktime = checktimeTuple.Item1;
          var checkInterval = checktimeTuple.Item2;

          // Example: with the last check at 10:00 and a 30-minute interval, nothing happens at
          // 10:29 and the check runs at 10:31.
          if (DateTime.Now - lastChecktime > checkInterval)
          {
            try
            {
              Dictionary<string, ModuleManager.AccessTokenContainer> dictAccessToken;
              if (myModuleManager.AccessTokens.TryGetValue(company, out dictAccessToken))
              {
                var updateParams = new object[]
                  {
                    company,
                    myModuleManager.InstallationNumber,
                    myModuleManager.SystemNumber,
                  };

                // The handler type is expected to expose this method taking company, installation
                // number and system number, and returning a map from module name to maximum
                // connection count.
                var updateMethod = moduleType.GetMethod("GetMaxConcurrentConnectionsWithSystemId");
                var classInstance = myModuleManager.LicenceHandlerTypesAndClasses[moduleType];

                var connections =
                  (Dictionary<string, int>)updateMethod.Invoke(classInstance, updateParams);

                if ((connections != null) && (connections.Count > 0))
                {
                  // Update licences (but don't allow these to be accessed in the meantime)
                  lock (myModuleManager.AccessTokenLock)
                  {
                    // Each returned module gets a container created the first time it is seen, and
                    // its limit is then replaced by the returned count.
                    foreach (var accessToken in connections)
                    {
                      ModuleManager.AccessTokenContainer container;
                      if (!dictAccessToken.TryGetValue(accessToken.Key, out container))
                      {
                        container = new ModuleManager.AccessTokenContainer
                          {
                            company = company,
                            licenseModule = accessToken.Key,
                            classInstance = classInstance,
                            type = moduleType
                          };

                        dictAccessToken.Add(accessToken.Key, container);

                        Logger.Info(string.Format("Added license for {0} with {1} instances", accessToken.Key, accessToken.Value));
                      }

                      // Log if concurrent connection count changed
                      if (dictAccessToken[container.licenseModule].maxConcurrentConnection != accessToken.Value)
                      {
                        Logger.Info(string.Format("Updated license for {0} with {1} instances", container.licenseModule, accessToken.Value));
                      }

                      // Update client connections
                      dictAccessToken[container.licenseModule].maxConcurrentConnection = accessToken.Value;

                      var connPool = dictAccessToken[container.licenseModule].connections;

                      // Remove oldest client connections if we are over the new maximum client amount
                      var realCount = Math.Min(connPool.Count, accessToken.Value);
                      while (realCount < connPool.Count)
                      {
                        connPool.Remove(connPool.Keys.First());
                      }
                    }
                  }

                  // On success the next check is due after the normal interval.
                  var newTuple =
                    new Tuple<string, Type, Tuple<DateTime, TimeSpan>>(company, moduleType,
                    new Tuple<DateTime, TimeSpan>(DateTime.Now, myModuleManager.LicenceCheckInterval));

                  changedTimings.Add(newTuple);
                }
                else
                {
                  // Remove all connections from this module (features not available anymore)
                  lock (myModuleManager.AccessTokenLock)
                  {
                    // A null or empty result removes every container created by this handler type
                    // and instance, so their modules have no license until a later check returns
                    // them. The next check then uses the error interval.
                    foreach (var key in
                      dictAccessToken.
                      Where(x => (x.Value.type == moduleType) && (x.Value.classInstance == classInstance)).
                      Select(x => x.Key).ToList())
                    {
                      dictAccessToken.Remove(key);
                      Logger.Error("Removed license for " + key);
                    }
                  }

                  var newTuple =
                    new Tuple<string, Type, Tuple<DateTime, TimeSpan>>(company, moduleType,
                    new Tuple<DateTime, TimeSpan>(DateTime.Now, myModuleManager.LicenceCheckIntervalOnError));

                  changedTimings.Add(newTuple);
                }
              }
            }
            catch (Exception exc)
            {
              // Some error: next retry is scheduled on error interval
              var newTuple =
                new Tuple<string, Type, Tuple<DateTime, TimeSpan>>(company, moduleType,
                new Tuple<DateTime, TimeSpan>(DateTime.Now, myModuleManager.LicenceCheckIntervalOnError));

              changedTimings.Add(newTuple);

              Logger.Error("Cannot update license data for " + company + " " + exc);
            }
          }
        }
      }

      foreach (var changedTiming in changedTimings)
      {
        myModuleManager.LicenseCheckTimings[changedTiming.Item1][changedTiming.Item2] = changedTiming.Item3;
      }
    }

    /// <summary>
    /// For every company in AccessTokensInfo, this sends collected feedback at most once a day.
    /// More than a day must have passed since the last send, and the current time as a BxTime must
    /// not be earlier than the stored BxTime. Only the send time is updated and the stored BxTime
    /// is kept, so the send happens on the first pass after both conditions hold.
    /// </summary>
    private void CheckFeedbackStatus()
    {
      if (myModuleManager.LastFeedbackType != null)
      {
        foreach (var company in myModuleManager.AccessTokensInfo.Select(x => x.Company).ToList())
        {
          var now = DateTime.Now;

          if (now - myModuleManager.LastFeedbackActivation[company].Item1 > new TimeSpan(1, 0, 0, 0))
          {
            if (new BxTime(now) > myModuleManager.LastFeedbackActivation[company].Item2 || new BxTime(now) == myModuleManager.LastFeedbackActivation[company].Item2)
            {
              try
              {
                var sendFeedbackMethod = myModuleManager.LastFeedbackType.GetMethod("SendFeedbackDataFromDatabaseAndDeleteRecords");
                if (sendFeedbackMethod != null)
                {
                  var parameters = new object[]
                    {
                      company
                    };

                  var newNext = (DateTime)sendFeedbackMethod.Invoke(myModuleManager.LastFeedbackClass, parameters);
                  // The time is recorded only after a successful invoke. If the call throws, the
                  // old time stays and the send is retried on the next pass.
                  myModuleManager.LastFeedbackActivation[company] = new Tuple<DateTime, BxTime>(DateTime.Now, myModuleManager.LastFeedbackActivation[company].Item2);
                }
              }
              catch (Exception e)
              {
                Logger.Error("Cannot send feedback data for " + company + " " + e);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// On every pass, for each WMS database, this invokes the save method with the database and the
    /// stopwatch's elapsed seconds formatted with "N" in the invariant culture. For example, 1234.5
    /// seconds becomes "1,234.50". A failure for one database is logged and the others still run.
    /// </summary>
    private void CheckWmsFeedbackStatus()
    {
      if (myModuleManager.SaveWmsFeedbackDataMethod != null)
      {
        foreach (var company in myModuleManager.WmsDatabases)
        {
          try
          {
            var parameters = new object[]
                    {
                      company,
                      myModuleManager.Stopwatch.Elapsed.TotalSeconds.ToString("N", System.Globalization.CultureInfo.InvariantCulture)
                    };
            myModuleManager.SaveWmsFeedbackDataMethod.Invoke(myModuleManager.LastWmsFeedbackClass, parameters);
          }
          catch (Exception e)
          {
            Logger.Error("Cannot save feedback data for " + company + " " + e);
          }
        }
      }
    }

    /// <summary>
    /// A task is killed when more than TaskMaxDuration seconds have passed since its Start. For
    /// example, a task started 130 seconds ago with a maximum of 120 is killed on this pass. Tasks
    /// without a Start value are skipped.
    /// </summary>
    protected void CheckRunawayProcessesAndKill()
    {
      var allTasks = myModuleManager.RunningTasksInfo;
      var timeNow = DateTimeOffset.Now;
      foreach (var task in allTasks)
      {
        if (task.Start.HasValue)
        {
          if (timeNow.Subtract(task.Start.Value).TotalSeconds > task.TaskMaxDuration)
          {
            Logger.Error("Runaway task detected, killing: " + task.RequestUri);
            myModuleManager.KillTask(task);
          }
        }
      }
    }

    /// <summary>
    /// This wakes every thread waiting on each pool's waitLock so it can re-check its condition at
    /// least once per pass. The lock is taken because Monitor.PulseAll throws
    /// SynchronizationLockException unless the caller owns the lock.
    /// </summary>
    protected void CheckPools()
    {
      foreach (var poolEntry in myModuleManager.Pools.Values)
      {
        lock (poolEntry.waitLock)
        {
          Monitor.PulseAll(poolEntry.waitLock);
        }
      }
    }

    /// <summary>
    /// Under AccessTokenLock, this removes each connection whose last access is five or more
    /// minutes old, across every company and module. Expired tokens are collected first and removed
    /// afterwards, because removing from conn.connections while enumerating its Values would throw.
    /// </summary>
    protected void CheckAccessTokens()
    {
      var currentTime = DateTimeOffset.Now;

      lock (myModuleManager.AccessTokenLock)
      {
        foreach (var company in myModuleManager.AccessTokens.Keys)
        {
          var companyDict = myModuleManager.AccessTokens[company];
          foreach (var module in companyDict.Keys)
          {
            var conn = companyDict[module];

            var expiredConnections = new List<string>();

            foreach (var entry in conn.connections.Values)
            {
              if ((currentTime - entry.lastAccess).TotalMinutes  >= AUTOLOGOUT_MINUTES)
              {
                Logger.Info("Unused connection detected, removing: user={0} terminal={1}/{2}/{3} company={4}", entry.userName, entry.clientAddress, entry.clientDeviceID, entry.clientDeviceName, company);
                // Entries are removed by accessToken, so this value must match the key the entry
                // is stored under.
                expiredConnections.Add(entry.accessToken);
              }
            }

            foreach (var expiredConnection in expiredConnections)
            {
              conn.connections.Remove(expiredConnection);
            }
          }
        }
      }
    }
  }
}
