/*
 * Runs two background loops and the storage steps for mScope reports. The report loop polls the
 * main API's dequeuereport endpoint every half second, computes each dequeued report through
 * Processor, then stores it, marks its history row billable and completes its DLM task. While a
 * report runs, its process id sits in the shared currentReports dictionary. The poking loop reads
 * those ids once a minute, asks DLMTaskManager whether each is terminated, and requests the REST
 * site's index page. runmScopeProcess queues or directly runs requests and reads and writes rows
 * of the mScopeReport table.
 */
using SELRIVEX.Redis;
using SELRIVEX.SQL;
using mScope.Core;
using mScope.Process;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace mScope.Web
{
    public class mScopeReportHelper
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public static Task mainPokingTask { get; set; }
        /// <summary>
        /// Read from the default configuration on every call, so each poke uses the current
        /// mScope.UrlREST value.
        /// </summary>
        public static string UrlREST() => SELRIVEX.Communication.DefaultConfig.GetConfigValue("mScope.UrlREST");

        /// <summary>
        /// Starts the poking loop as a long-running task and returns it without storing it in
        /// mainPokingTask. work stays true, so the loop repeats for as long as the task runs.
        /// </summary>
        public static Task InitMainPokingTask()
        {
            var tsk = Task.Factory.StartNew(() =>
            {
                var work = true;
                while(work)
                {
                    try
                    {
                        // Copies the keys to a list first, so the report loop can add or remove
                        // entries during the foreach.
                        var dlmTasks = currentReports.Select(t => t.Key).ToList();
                        foreach (var taskid in dlmTasks)
                        {
                            SELRIVEX.Redis.DLMTaskManager.IsTerminated(taskid);
                        }
                        // Only the request itself matters here; the response body is never read.
                        var httpResponseMessage = mScope.Process.mScopeHttpClientHelper.Get($"{UrlREST()}/index.html");
                    }
                    catch (AggregateException ex)
                    {
                        logger.Error(ex, $"Can not do poking");
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, $"Can not do poking");
                    }
                    Thread.Sleep(60 * 1000); // Sleep 60s
                }
            }, TaskCreationOptions.LongRunning);
            return tsk;
        }

        // Polls dequeuereport from the main API.
        // If there is a report then compute the result and save it
        public static Task InitMainReportTask()
        {
            // LongRunning keeps this endless polling loop off the shared thread-pool workers.
            var tsk = Task.Factory.StartNew(() =>
            {
                logger.Debug($"Address={GetMacAddressString()} init");
                var work = true;
                while(work)
                {
                    try
                    {
                        var httpResponseMessage = mScopeHttpClientHelper.Get($"{Processor.mScopeMainAPIURL}/dequeuereport");
                        if(httpResponseMessage.IsSuccessStatusCode)
                        {
                            
                            // Blocks on the async read, because the loop runs on its own dedicated
                            // thread.
                            var resStr = httpResponseMessage.Content.ReadAsStringAsync().Result;
                            // An empty body means nothing was queued, and the loop goes straight
                            // to the sleep.
                            if (!string.IsNullOrEmpty(resStr))
                            {
                                // The tuple carries the process id, the request and the earlier
                                // data response that the report is built from.
                                var data = JsonConvert.DeserializeObject<Tuple<Guid, mScopeRequest, mScopeResponse>>(resStr);
                                if(data!=null)
                                {
                                    try
                                    {
                                        // Is Terminated?
                                        var task = DLMTaskManager.getTask(data.Item1);
                                        if (task != null)
                                        {
                                            // A task already terminated gets an empty
                                            // mScopeReportResponse saved under its id, and is
                                            // removed from tracking before the run below.
                                            if (task.state == taskProcess.taskState.Terminated)
                                            {
                                                // AlreadyTerminated and saving report
                                                Task remo;
                                                currentReports.TryRemove(data.Item1, out remo);
                                                saveReport(data.Item1, data.Item2, new mScopeReportResponse());
                                            }
                                        }
                                        // Tracked while the report runs, so the poking loop checks it.
                                        currentReports.TryAdd(data.Item1, null);
                                        // Runs synchronously on this loop's thread, so only one
                                        // report is computed at a time and polling pauses until it
                                        // returns.
                                        var report = RunReports(data.Item1, data.Item2, data.Item3);
                                        Task rem2;
                                        currentReports.TryRemove(data.Item1, out rem2);
                                        // Uses the task state read before the run. When getTask
                                        // returned null, the report is still computed but nothing
                                        // after this point runs.
                                        if (task != null && task.state != taskProcess.taskState.Terminated)
                                        {
                                            saveReport(data.Item1, data.Item2, report);

                                            updateReportHistory(data.Item1, true);

                                            insertScanUsage(data.Item1);

                                            DLMTaskManager.CompleteTask(data.Item1, "Done");
                                        }
                                    }
                                    catch (AggregateException ex)
                                    {
                                        Task remo;
                                        currentReports.TryRemove(data.Item1, out remo);
                                        DLMTaskManager.TaskFailed(data.Item1, ExceptionHelper.handleException(ex, 0, "mScope", true));
                                    }
                                    catch (Exception ex)
                                    {
                                        Task remo;
                                        currentReports.TryRemove(data.Item1, out remo);
                                        DLMTaskManager.TaskFailed(data.Item1, ExceptionHelper.handleException(ex, 0, "mScope", true));
                                    }
                                }
                            }
                        }
                    }
                    catch (AggregateException ex)
                    {
                        logger.Error(ex, $"Can not dequeuereport");
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, $"Can not dequeuereport");
                    }

                    // Also runs after a report is processed, so each dequeue is followed by a 0.5s
                    // pause.
                    Thread.Sleep(500); // Sleep 0.5s
                }
            }, TaskCreationOptions.LongRunning);
            return tsk;
        }

        public static Task mainReportTask { get; set; }

        /// <summary>
        /// Keys are the process ids of reports being run. The values stored here are always null,
        /// so only the keys are read.
        /// </summary>
        private static ConcurrentDictionary<Guid, Task> currentReports = new ConcurrentDictionary<Guid, Task>();

        public static mScopeReportResponse RunReports(Guid processId, mScopeRequest request, mScopeResponse response)
        {
            // Currently support only Combine
            return Processor.executeCombineRequest(processId, request, response);
        }

        /// <summary>
        /// Returns the address of the first Ethernet interface that is up, in enumeration order.
        /// Wireless and down interfaces are skipped, and null is returned when none qualifies.
        /// </summary>
        public static PhysicalAddress GetMacAddress()
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only consider Ethernet network interfaces
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet &&
                    nic.OperationalStatus == OperationalStatus.Up)
                {
                    return nic.GetPhysicalAddress();
                }
            }
            return null;
        }

        /// <summary>
        /// Gives "" when no address is found, so the init log line still formats. Otherwise
        /// PhysicalAddress gives hex digits with no separators, for example 001122334455.
        /// </summary>
        public static String GetMacAddressString()
        {
            var pa = GetMacAddress();
            if (pa == null)
                return "";
            return pa.ToString();
        }

        /// <summary>
        /// A null report is skipped without writing. The process id is wrapped in a new
        /// mScopeProcess because the shared saver takes one.
        /// </summary>
        private static void saveReport(Guid processId, mScopeRequest request, mScopeReportResponse report)
        {
            if (report == null) return;
            runmScopeProcess.saveReport(new mScopeProcess { processId = processId }, request, report);
        }

        private static void updateReportHistory(Guid processId, bool isBillable)
        {
            // The casts turn the SQL text into a client, and the values are bound as parameters.
            // Every history row with this PROCESS_ID gets the flag.
            var conn = (SQLClient)@"
                  UPDATE [dbo].[MSCOPE_REPORT_HISTORY] set
                         [BILLABLE] = @isBillable
                  where [PROCESS_ID] = @processid
            ";
            conn.ConnectionString = SQLClient.GetConnectionString("Dealership");
            conn.addPrm("@processid", processId);
            conn.addPrm("@isBillable", isBillable);
            conn.Execute(true);
        }

        private static void insertScanUsage(Guid reportHistoryId)
        {
        }
    }

    public static class runmScopeProcess
    {
        /// <summary>
        /// Request create report, add task to queue
        /// </summary>
        public static void ExecuteEnqueue(mScopeProcess process, mScopeRequest request, bool useQueue = false)
        {
            var data = new Tuple<mScopeProcess, mScopeRequest>(process, request);
            Processor.reportRequestQueue.Enqueue(data);
            DLMTaskManager.TaskProgress(process.processId, 50, 100, $"in report queue ({Processor.reportRequestQueue.Count})");
        }

        /// <summary>
        /// Request getdata task, execute directly
        /// </summary>
        public static mScopeResponse ExecuteGetData(mScopeProcess process, mScopeRequest request, bool useQueue = false)
        {
            var report = Processor.GetData(process.processId, request,
                            (int position, int total, string message) => {
                                DLMTaskManager.TaskProgress(process.processId, position, total, message);
                            },
                            (string error) => {
                                DLMTaskManager.NotifyError(process.processId, error);
                            });
            return report;
        }

        /// <summary>
        /// Inserts one row per call. The request and the report are each stored as indented JSON,
        /// and a null reportName is stored as an empty string.
        /// </summary>
        public static void saveReport(mScopeProcess process, mScopeRequest request, mScopeReportResponse report)
        {
            if (report == null) return;
            var sqlClient = (SQLClient)@"
                insert into mScopeReport (DealershipId, ProcessId, VehicleSetId, CompetitiveVehicleSetId, Name, Request, Data)
                values (@dealershipid, @processid, @vehiclesetid, @competitivevehiclesetid, @name, @request, @data)
            ";
            sqlClient.ConnectionString = SQLClient.GetConnectionString("Dealership");
            sqlClient.addPrm("@dealershipid", request.processParams.dealerId);
            sqlClient.addPrm("@processid", process.processId);
            sqlClient.addPrm("@vehiclesetid", request.processParams.vehicleSetId);
            sqlClient.addPrm("@competitivevehiclesetid", request.processParams.competitiveVehicleSetId);
            sqlClient.addPrm("@name", request.processParams.reportName ?? "");
            sqlClient.addPrm("@request", JObject.FromObject(request).ToString(Formatting.Indented));
            sqlClient.addPrm("@data", JObject.FromObject(report).ToString(Formatting.Indented));
            sqlClient.Execute(true);
        }

        /// <summary>
        /// Returns the stored report JSON. The result stays null unless the reader callback sees a
        /// non-NULL Data value for this process id.
        /// </summary>
        public static string getReport(Guid processId)
        {
            var sqlClient = (SQLClient)@"
                select Data from mScopeReport
                where
                ProcessId=@processid
            ";
            sqlClient.ConnectionString = SQLClient.GetConnectionString("Dealership");
            sqlClient.addPrm("@processid", processId);
            string result = null;
            sqlClient.Execute(reader => {
                if (!reader.IsDBNull(0))
                    result = reader.GetString(0);
            }, false);
            return result;
        }
    }
}
