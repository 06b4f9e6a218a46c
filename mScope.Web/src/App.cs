/*
 * Hosts the mScope HTTP endpoints on OWIN and, depending on configuration, starts background loops
 * for scanning and reporting. Configuration maps each path to a handler wrapped in
 * OwinExtension.CatchAll, then maps a static-file handler at the root. Scan requests posted to
 * /runmscope are validated, enlisted with DLMTaskManager and queued through mScopeAPIQueue, and
 * the caller gets the process record back at once. Finished scans are later pulled one per call
 * from /dequeuereport. The debug, one-report, build-report and scan paths do their work inline and
 * write the result into the same response.
 */
using SELRIVEX.Owin;
using SELRIVEX.SQL;
using Newtonsoft.Json;
using NLog;
using Owin;
using System;
using System.Data.SqlClient;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.Owin;
using mScope.Core;
using System.Collections.Concurrent;
using mScope.Process;
using System.Diagnostics;
using mScope.Process.Excel;
using SELRIVEX.Communication;
using OwinContext = SELRIVEX.Owin.OwinContext;

namespace mScope.Web
{
    public class App
    {
        static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Serializes mDeQueue so concurrent pulls cannot interleave their empty checks and
        /// dequeues; nothing else in this class takes it.
        /// </summary>
        static object _lock = new object();

        /// <summary>
        /// DLMTaskManager is initialized before any route or loop can call it, API routes are
        /// mapped before the static handler, and the background loops start last, only for the
        /// roles the config flags enable. With both isAPI and isReport true, one process runs all
        /// four loops.
        /// </summary>
        public void Configuration(IAppBuilder app)
        {

            SELRIVEX.Redis.DLMTaskManager.Initialize();

            // Logs the flags as parsed, so a missing or misspelled setting shows up here as False.
            logger.Debug($"config mEnvironment.isAPI={isAPI()}");
            logger.Debug($"config mEnvironment.useQueue={useQueue()}");
            logger.Debug($"config mScopeMainAPIURL={Processor.mScopeMainAPIURL}");
            // Every handler is wrapped in CatchAll, so exceptions that escape a handler, such as
            // the ApplicationExceptions thrown by runmScopeScan, are dealt with by CatchAll.
            OwinExtension.MapHandler(app, "/runmscope", (IAppBuilder handler) =>
            {
                handler.Run(async ctx =>
                {
                    await OwinExtension.CatchAll(ctx, async (IOwinContext context) =>
                    {
                        await runmScope(context);
                    }, null);
                });
            });
            OwinExtension.MapHandler(app, "/runmscopedebug", (IAppBuilder handler) =>
            {
                handler.Run(async ctx =>
                {
                    await OwinExtension.CatchAll(ctx, async (IOwinContext context) =>
                    {
                        await runmScopeDebug(context);
                    }, null);
                });
            });
            OwinExtension.MapHandler(app, "/getmscopereportcolumnsall", (IAppBuilder handler) =>
            {
                handler.Run(ctx =>
                {
                    return OwinExtension.CatchAll(ctx, async (IOwinContext context) =>
                    {
                        await getmScopeReportColumnModels(context);
                    }, null);
                });
            });
            OwinExtension.MapHandler(app, "/buildonereport", (IAppBuilder handler) =>
            {
                handler.Run(async ctx =>
                {
                    await OwinExtension.CatchAll(ctx, async (IOwinContext context) =>
                    {
                        await mScopeBuildOneReport(context);
                    }, null);
                });
            });

            OwinExtension.MapHandler(app, "/runonereport", (IAppBuilder handler) =>
            {
                handler.Run(async ctx =>
                {
                    await OwinExtension.CatchAll(ctx, async (IOwinContext context) =>
                    {
                        await runonereport(context);
                    }, null);
                });
            });

            OwinExtension.MapHandler(app, "/runmscopescan", (IAppBuilder handler) =>
            {
                handler.Run(ctx =>
                {
                    return OwinExtension.CatchAll(ctx, async (IOwinContext context) =>
                    {
                        await runmScopeScan(context);
                    }, null);
                });
            });

            OwinExtension.MapHandler(app, "/dequeuereport", (IAppBuilder handler) =>
            {
                handler.Run(async ctx =>
                {
                    await OwinExtension.CatchAll(ctx, async (IOwinContext context) =>
                    {
                        await mDeQueue(context);
                    }, null);
                });
            });

            App.UseStatic(app, "", "\\");


            // The loops run on LongRunning tasks with no exit; their handles are stored in static
            // properties.
            if (isAPI())
            {
                mScopeAPIQueue.mainScanTask = mScopeAPIQueue.InitMainScanTask();
                mScopeAPIQueue.mainPokingTask = mScopeAPIQueue.InitMainPokingTask();
            }

            if (isReport())
            {
                mScopeReportHelper.mainPokingTask = mScopeReportHelper.InitMainPokingTask();
                mScopeReportHelper.mainReportTask = mScopeReportHelper.InitMainReportTask();
            }
        }



        /// <summary>
        /// Sends every request under rootPath to OwinStatic.Serv with a single "/" entry and a
        /// callback yielding "index.html" for any context; how those arguments are used is decided
        /// inside OwinStatic.
        /// </summary>
        private static void UseStatic(IAppBuilder app, string rootPath, string physicalPath)
        {
            OwinExtension.MapHandler(app, rootPath, delegate (IAppBuilder handler)
            {
                Func<IOwinContext, Task> Serv = (IOwinContext ctx) => OwinStatic.Serv(ctx, rootPath, physicalPath, new string[]
                {
                    "/"
                }, null, (IOwinContext context) => "index.html");
                handler.Run(ctx =>
                {
                    return OwinExtension.CatchAll(ctx, Serv, null);
                });
            });
        }

        /// <summary>
        /// Hands out at most one finished scan per call. The customer report queue is tried first
        /// and the internal one only when that yields nothing, so internal results wait while any
        /// customer result is queued. The reply is the whole tuple of process id, request and
        /// response, serialized without null or default-valued members, so a false or zero field is
        /// absent rather than written. An empty string is written when nothing is dequeued.
        /// </summary>
        private static Task mDeQueue(IOwinContext ctx)
        {
            try
            {
                // The lock covers the empty check and both TryDequeue calls; the scan workers
                // enqueue without it.
                lock (_lock)
                { 
                    if(mScopeAPIQueue.customerReportQueue.Count==0 && mScopeAPIQueue.internalReportQueue.Count==0)
                    {
                        return ctx.Write("");
                    }
                    string responseData = string.Empty;

                    mScopeAPIQueue.customerReportQueue.TryDequeue(out Tuple<Guid, mScopeRequest, mScopeResponse> pReq);
                    if (pReq != null)
                    {
                        logger.Debug($"DeQueue type={pReq.Item2.processParams.reportName} id={pReq.Item1.ToString()}");
                        responseData = JsonConvert.SerializeObject(pReq, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore });
                    }
                    else
                    {
                        mScopeAPIQueue.internalReportQueue.TryDequeue(out Tuple<Guid, mScopeRequest, mScopeResponse> pReq2);
                        if (pReq2 != null)
                        {
                            logger.Debug($"DeQueue type={pReq2.Item2.processParams.reportName} id={pReq2.Item1.ToString()}");
                            responseData = JsonConvert.SerializeObject(pReq2, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore });
                        }
                    }



                    return ctx.Write(responseData);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return ctx.Error(ex);
            }
        }

        /// <summary>
        /// The body goes straight to JsonConvert and Processor.buildOneReport with no emptiness or
        /// null check; any exception on the way is logged and answered through ctx.Error.
        /// </summary>
        private static Task mScopeBuildOneReport(IOwinContext ctx)
        {
            try
            {
                logger.Debug($"mScopeBuildOneReport Started");

                var body = ctx.Parse().ToString();
                mScopeReportRequest request = JsonConvert.DeserializeObject<mScopeReportRequest>(body);
                mScopeReportResponseItem result = Processor.buildOneReport(request);
                logger.Debug($"mScopeBuildOneReport result done");

                string resultStr = JsonConvert.SerializeObject(result, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore });
                logger.Debug($"mScopeBuildOneReport result done2");
                var ret = ctx.Write(resultStr);
                logger.Debug($"mScopeBuildOneReport result done3");
                return ret;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return ctx.Error(ex);
            }
        }


        /// <summary>
        /// Queues a scan and answers with the new process record, not with results; progress for
        /// its id is published through DLMTaskManager. Only "" or exactly "{}" counts as missing: a
        /// body of "{ }" deserializes and then gets a 500 at the processParams check.
        /// </summary>
        private static Task runmScope(IOwinContext ctx)
        {
            logger.Debug($"runmScope Started");
            var body = ctx.Parse().ToString();
            if (string.IsNullOrEmpty(body) || body == "{}")
                return OwinContext.Missing(ctx, "Request body is missing");

            mScopeRequest request = JsonConvert.DeserializeObject<mScopeRequest>(body);
            if (request == null)
                return OwinContext.Error(ctx, 500, $"Request cannot be null");
            if (request.processParams == null)
                return OwinContext.Error(ctx, 500, $"Request.processParams cannot be null");
            if (string.IsNullOrEmpty(request.processParams.Account))
                return OwinContext.Error(ctx, 500, $"request.processParams.Account cannot be null or empty");


            // This Guid keys the enlistment, progress updates, queue entries and the eventual
            // report tuple.
            mScopeProcess process = new mScopeProcess { processId = Guid.NewGuid(), processName = mScopeProcess.Name };

            try
            {
                // InitProcess throws when DLMTaskManager does not return Enlisted; the request is
                // then never queued and the error goes back to the caller.
                mScopeAPIQueue.InitProcess(process, request);
            }
            catch (AggregateException aex)
            {
                logger.Error(aex);
                return OwinContext.Error(ctx, aex, null);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return OwinContext.Error(ctx, ex, null);
            }
            return ctx.Write(JsonConvert.SerializeObject(process, new JsonSerializerSettings
            {
                Formatting = Newtonsoft.Json.Formatting.Indented,
                NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore
            }));

        }

        /// <summary>
        /// Same validation as runmScope, but Processor.processDebugRequest runs inline without
        /// enlisting or queuing, so the reply carries the mScopeResponse and the call lasts as long
        /// as the processing.
        /// </summary>
        private static Task runmScopeDebug(IOwinContext ctx)
        {
            var body = ctx.Parse().ToString();
            if (string.IsNullOrEmpty(body) || body == "{}")
                return OwinContext.Missing(ctx, "Request body is missing");

            mScopeRequest request = JsonConvert.DeserializeObject<mScopeRequest>(body);
            if (request == null)
                return OwinContext.Error(ctx, 500, $"Request cannot be null");
            if (request.processParams == null)
                return OwinContext.Error(ctx, 500, $"Request.processParams cannot be null");
            if (string.IsNullOrEmpty(request.processParams.Account))
                return OwinContext.Error(ctx, 500, $"request.processParams.Account cannot be null or empty");

            mScopeResponse result = Processor.processDebugRequest(request);

            return ctx.Write(JsonConvert.SerializeObject(result, new JsonSerializerSettings
            {
                Formatting = Newtonsoft.Json.Formatting.Indented,
                NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore
            }));

        }

        /// <summary>
        /// A missing, empty or unparsable value yields false, and bool.TryParse ignores letter
        /// case: "TRUE" enables the role, "yes" or "1" do not. isReport and useQueue follow the
        /// same rule for their own keys.
        /// </summary>
        public static bool isAPI()
        {
            if (bool.TryParse(DefaultConfig.GetConfigValue("mEnvironment.isAPI"), out bool _api))
                return _api;
            else
                return false;
        }

        public static bool isReport()
        {
            if (bool.TryParse(DefaultConfig.GetConfigValue("mEnvironment.isReport"), out bool _report))
                return _report;
            else
                return false;
        }

        public static bool useQueue()
        {
            if (bool.TryParse(DefaultConfig.GetConfigValue("mEnvironment.useQueue"), out bool _useq))
                return _useq;
            else
                return false;
        }

        /// <summary>
        /// Chains a debug run into an Excel report in one request; it needs Success with a non-null
        /// Term, then wraps the response into a report request under a new Guid and returns the
        /// built report item.
        /// </summary>
        static Task runonereport(IOwinContext ctx)
        {
            try
            {
                logger.Debug($"mScopeBuildOneReport Started");

                var body = ctx.Parse().ToString();
                if (string.IsNullOrEmpty(body) || body == "{}")
                    return OwinContext.Missing(ctx, "Request body is missing");

                mScopeRequest request = JsonConvert.DeserializeObject<mScopeRequest>(body);
                if (request == null)
                    return OwinContext.Error(ctx, 500, $"Request cannot be null");
                if (request.processParams == null)
                    return OwinContext.Error(ctx, 500, $"Request.processParams cannot be null");
                if (string.IsNullOrEmpty(request.processParams.Account))
                    return OwinContext.Error(ctx, 500, $"request.processParams.Account cannot be null or empty");


                mScopeResponse res = Processor.processDebugRequest(request);
                if (!res.Success || res.Term == null)
                    return OwinContext.Error(ctx, 500, $"Request cannot be processed");

                mScopeReportRequest repRequest = Processor.GetmScopeReportRequest(Guid.NewGuid(), mScopeReportTypeEnum.Excel, request, res);
                // Set after GetmScopeReportRequest, so "Test" replaces whatever report name the
                // built request carried.
                repRequest.mScopeRequest.processParams.reportName = "Test";

                mScopeReportResponseItem result = Processor.buildOneReport(repRequest);
                logger.Debug($"runonereport result done");

                string resultStr = JsonConvert.SerializeObject(result, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore });
                logger.Debug($"runonereport result done2");
                var ret = ctx.Write(resultStr);
                logger.Debug($"runonereport result done3");
                return ret;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return ctx.Error(ex);
            }
        }

        /// <summary>
        /// The body must be non-empty but is otherwise unused, so "{}" passes here although the
        /// other endpoints reject it.
        /// </summary>
        private static Task getmScopeReportColumnModels(IOwinContext ctx)
        {
            try
            {
                var body = ctx.Parse().ToString();
                if (string.IsNullOrEmpty(body))
                    return OwinContext.Missing(ctx, "Request body is missing");

                ComposerExcelReport.mScopeReportColumnsModel columns = new ComposerExcelReport(logger).getHeadersAll();

                return ctx.Write(JsonConvert.SerializeObject(columns));
            }
            catch (Exception ex)
            {
                var msg = ex.Message;
                // Rethrows unchanged, so the exception reaches this route's CatchAll wrapper
                // instead of being written here.
                throw;
            }
        }

        /// <summary>
        /// Validation failures throw ApplicationException rather than writing an error response.
        /// Account is read through a null-conditional, so a null processParams fails the same check
        /// as an empty Account.
        /// </summary>
        static Task runmScopeScan(IOwinContext ctx)
        {
            var body = ctx.Parse().ToString();
            if (string.IsNullOrEmpty(body) || body == "{}")
                return OwinContext.Missing(ctx, "Request body is missing");

            mScopeRunScanRequest request = JsonConvert.DeserializeObject<mScopeRunScanRequest>(body);
            if (request == null)
                throw new ApplicationException($"Request cannot be null");
            if (request.Request == null)
                throw new ApplicationException($"Request.Request cannot be null");
            if (string.IsNullOrEmpty(request.processParams?.Account))
                throw new ApplicationException($"Request.processParams.Account cannot be null");

            mScopeRunScanResponse result = Processor.runmScopeScan(request);
            // A null result completes the request with no body written.
            if (result == null)
                return Task.CompletedTask;

            return ctx.Write(JsonConvert.SerializeObject(result, new JsonSerializerSettings
            {
                NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore
            }));

        }
             }
}
