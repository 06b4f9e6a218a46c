/*
 * Schedules scan requests and holds their results until a caller pulls them. InitProcess enlists a
 * request with DLMTaskManager and puts it on the customer or internal scan queue.
 * InitMainScanTask's loop starts workers that take from those queues, run RunScan and place
 * successful results on the matching report queue, which App's /dequeuereport drains. Customer
 * work has priority at both stages, since internal scans start only when no customer scan is
 * running. InitMainPokingTask periodically rewrites each waiting process's progress with its queue
 * position.
 */
using SELRIVEX.Communication;
using SELRIVEX.Redis;
using mScope.Core;
using mScope.Process;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace mScope.Web
{
    public class mScopeAPIQueue
    {
        static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Finished scans as process id, original request and response; filled by the scan workers
        /// and drained by App.mDeQueue.
        /// </summary>
        public static ConcurrentQueue<Tuple<Guid, mScopeRequest, mScopeResponse>> internalReportQueue = new ConcurrentQueue<Tuple<Guid, mScopeRequest, mScopeResponse>>();
        public static ConcurrentQueue<Tuple<Guid, mScopeRequest, mScopeResponse>> customerReportQueue = new ConcurrentQueue<Tuple<Guid, mScopeRequest, mScopeResponse>>();

        /// <summary>
        /// Pending scans, filled by InitProcess and taken by the main scan loop.
        /// </summary>
        public static ConcurrentQueue<Tuple<mScopeProcess, mScopeRequest>> internalScanQueue = new ConcurrentQueue<Tuple<mScopeProcess, mScopeRequest>>();
        public static ConcurrentQueue<Tuple<mScopeProcess, mScopeRequest>> customerScanQueue = new ConcurrentQueue<Tuple<mScopeProcess, mScopeRequest>>();

        /// <summary>
        /// Scans currently inside RunScan; the main loop starts new workers only while this is
        /// below 4.
        /// </summary>
        private static volatile int currentScanCount = 0;
        // Customer scans now running; internal scans start only while none runs.
        private static int customerIsProcessing = 0;

        /// <summary>
        /// Enlists first and throws ApplicationException unless the result is Enlisted, so a
        /// refused request is never queued. Accounts whose lowercased value starts with "99" go to
        /// the internal queue, others to the customer queue: "99A1" is internal, "1299" is
        /// customer.
        /// </summary>
        public static mScopeProcess InitProcess(mScopeProcess process, mScopeRequest request)
        {
            if (DLMTaskManager.EnlistTask(process.processId, request.processParams.Account.ToLower(), process.processName, 20) != DLMTaskManager.enlistResult.Enlisted)
                throw new ApplicationException($"Can't enlist {process.processName} process {process.processId}");

            Tuple<mScopeProcess, mScopeRequest> pRequest = new Tuple<mScopeProcess, mScopeRequest>(process, request);

            if (request.processParams.Account.ToLower().StartsWith("99"))
                internalScanQueue.Enqueue(pRequest);
            else
                customerScanQueue.Enqueue(pRequest);

            // Counts both queues after the enqueue: with 2 requests already waiting, the new one
            // reports "in scan queue (3)".
            DLMTaskManager.TaskProgress(process.processId, 0, 100, $"in scan queue ({customerScanQueue.Count + internalScanQueue.Count})");

            return process;
        }

        /// <summary>
        /// Each pass, while fewer than 4 scans run, fires one customer worker, waits 500 ms, fires
        /// one internal worker, then waits 3000 ms, so at most one scan of each kind starts per
        /// pass, about every 3.5 seconds. The loop has no exit.
        /// </summary>
        public static Task InitMainScanTask()
        {
            Task task = Task.Factory.StartNew(() =>
            {
                bool DoIt = true;
                while (DoIt)
                {
                    if (currentScanCount < 4)
                    {
                        Task.Run(() =>
                        {
                            // A dequeued request whose task is missing or already Failed in
                            // DLMTaskManager is dropped, neither re-queued nor reported.
                            if (customerScanQueue.Count > 0 && customerScanQueue.TryDequeue(out Tuple<mScopeProcess, mScopeRequest> pRequest))
                            {
                                taskProcess tsk = DLMTaskManager.getTask(pRequest.Item1.processId);
                                if (tsk != null && tsk.state != taskProcess.taskState.Failed)
                                {
                                    // Raised before the scan and lowered on success and on both
                                    // catch paths, so internal workers hold back for the whole
                                    // customer scan.
                                    Interlocked.Increment(ref customerIsProcessing);
                                    try
                                    {
                                        Interlocked.Increment(ref currentScanCount);
                                        var result = RunScan(pRequest.Item1, pRequest.Item2);

                                        if (currentScanCount > 0)
                                            Interlocked.Decrement(ref currentScanCount);

                                        logger.Debug($"DeQueueRequest processId={pRequest.Item1.processId.ToString()} ");
                                        // Only a successful scan reaches a report queue; the catch
                                        // blocks mark the task failed, log it and delete it,
                                        // leaving nothing for /dequeuereport.
                                        customerReportQueue.Enqueue(new Tuple<Guid, mScopeRequest, mScopeResponse>(pRequest.Item1.processId, pRequest.Item2, result));

                                        Interlocked.Decrement(ref customerIsProcessing);
                                    }
                                    catch (AggregateException aEx)
                                    {
                                        Interlocked.Decrement(ref customerIsProcessing);
                                        if (currentScanCount > 0)
                                            Interlocked.Decrement(ref currentScanCount);

                                        DLMTaskManager.TaskFailed(pRequest.Item1.processId, $"Run scan error");
                                        logger.Error(aEx);
                                        DLMTaskManager.DeleteTask(pRequest.Item1.processId);
                                    }
                                    catch (Exception eEx)
                                    {
                                        Interlocked.Decrement(ref customerIsProcessing);
                                        if (currentScanCount > 0)
                                            Interlocked.Decrement(ref currentScanCount);

                                        DLMTaskManager.TaskFailed(pRequest.Item1.processId, $"Run scan error");
                                        logger.Error(eEx);
                                        DLMTaskManager.DeleteTask(pRequest.Item1.processId);
                                    }
                                }
                            }
                        });
                        Thread.Sleep(500);
                        Task.Run(() =>
                        {
                            // customerIsProcessing is checked only at dequeue time; a customer
                            // scan that starts later does not stop an internal scan already under
                            // way.
                            if (customerIsProcessing == 0 && internalScanQueue.Count > 0 && internalScanQueue.TryDequeue(out Tuple<mScopeProcess, mScopeRequest> pRequest))
                            {
                                taskProcess tsk = DLMTaskManager.getTask(pRequest.Item1.processId);
                                if (tsk != null && tsk.state != taskProcess.taskState.Failed)
                                {
                                    try
                                    {
                                        Interlocked.Increment(ref currentScanCount);
                                        var result = RunScan(pRequest.Item1, pRequest.Item2);

                                        if (currentScanCount > 0)
                                            Interlocked.Decrement(ref currentScanCount);

                                        logger.Debug($"DeQueueRequest processId={pRequest.Item1.processId.ToString()} ");
                                        internalReportQueue.Enqueue(new Tuple<Guid, mScopeRequest, mScopeResponse>(pRequest.Item1.processId, pRequest.Item2, result));
                                    }
                                    catch (AggregateException aEx)
                                    {
                                        if (currentScanCount > 0)
                                            Interlocked.Decrement(ref currentScanCount);

                                        DLMTaskManager.TaskFailed(pRequest.Item1.processId, $"Run scan error");
                                        logger.Error(aEx);
                                        DLMTaskManager.DeleteTask(pRequest.Item1.processId);
                                    }
                                    catch (Exception eEx)
                                    {
                                        if (currentScanCount > 0)
                                            Interlocked.Decrement(ref currentScanCount);

                                        DLMTaskManager.TaskFailed(pRequest.Item1.processId, $"Run scan error");
                                        logger.Error(eEx);
                                        DLMTaskManager.DeleteTask(pRequest.Item1.processId);
                                    }
                                }
                            }
                        });
                    }
                    Thread.Sleep(3000);
                }
            }, TaskCreationOptions.LongRunning);
            return task;
        }

        public static Task mainScanTask { get; set; }

        /// <summary>
        /// Every 5 seconds rewrites progress for all waiting entries from queue snapshots.
        /// Positions list customer entries first, so with 2 customer and 1 internal scan waiting,
        /// the internal one reads "in scan queue (3)". Report-queue entries are set to 50 of 100.
        /// Errors are logged and the loop goes on.
        /// </summary>
        public static Task InitMainPokingTask()
        {
            Task task = Task.Factory.StartNew(() =>
            {
                bool DoIt = true;
                while (DoIt)
                {
                    try
                    {
                        var sQueue = customerScanQueue.ToList();
                        sQueue.AddRange(internalScanQueue.ToList());

                        for (int i = 0; i < sQueue.Count; i++)
                        {
                            DLMTaskManager.TaskProgress(sQueue[i].Item1.processId, 0, 100, $"in scan queue ({i + 1})");
                        }
                        var rQueue = customerReportQueue.ToList();
                        rQueue.AddRange(internalReportQueue.ToList());
                        for (int i = 0; i < rQueue.Count; i++)
                        {
                            DLMTaskManager.TaskProgress(rQueue[i].Item1, 50, 100, $"in report queue ({i + 1})");
                        }
                    }
                    catch (AggregateException ex)
                    {
                        logger.Error(ex, "Can not do poking");
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "Can not do poking");
                    }
                    Thread.Sleep(5000);
                }
            }, TaskCreationOptions.LongRunning);
            return task;
        }

        public static Task mainPokingTask { get; set; }

        /// <summary>
        /// Runs the scan through Processor.GetData, forwarding each progress report to
        /// DLMTaskManager under this process id and logging each error string before passing it to
        /// DLMTaskManager.NotifyError; the result is whatever GetData returns.
        /// </summary>
        public static mScopeResponse RunScan(mScopeProcess process, mScopeRequest request)
        {
            var result = Processor.GetData(process.processId, request
            , ((int position, int total, string message) =>
            {
                DLMTaskManager.TaskProgress(process.processId, position, total, message);
            })
            , ((string error) =>
            {
                logger.Error(error, "RunScan error");
                DLMTaskManager.NotifyError(process.processId, error);
            })
            );
            return result;
        }
    }

}
