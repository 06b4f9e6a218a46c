/*
 * Drives App's HTTP routes through an OWIN self-host that starts once per test class and runs
 * until the process ends. Before each test the constructor makes sure the pricing listener runs,
 * rebuilds the database and empties both scan queues, so queue and table assertions see only that
 * test's data. Most tests post a lease request from TestData that differs only by account. Account
 * "1234" goes to the customer queue and "99123" to the internal one. Answers are read back with
 * Json.NET as status and body pairs.
 */
using MARSE.Core;
using Microsoft.Owin.Hosting;
using mScope.Core;
using mScope.Process;
using mScope.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SELRIVEX.Communication;
using SELRIVEX.Redis;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;

namespace mScope.Tests
{
    /// <summary>
    /// The routes, through the stand-in host running App's pipeline on the test config's
    /// mScope.UrlREST (the scan and report workers are off there), priced by the pricing stand-in.
    /// </summary>
    public class WebTests
    {
        static readonly string Url = DefaultConfig.GetConfigValue("mScope.UrlREST");
        static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Runs once before the first instance; the host returned by WebApp.Start is never
        /// disposed, so it serves every test.
        /// </summary>
        static WebTests()
        {
            WebApp.Start(Url, app => new App().Configuration(app));
        }

        /// <summary>
        /// xUnit builds a new instance per test, so these steps run before every fact.
        /// </summary>
        public WebTests()
        {
            TestData.StartPricingService();
            TestData.CreateDatabase();
            Tuple<mScopeProcess, mScopeRequest> scan;
            // Loops until both queues are empty; the || tries the internal queue only once the
            // customer queue is drained. The report queues are not cleared here.
            while (mScopeAPIQueue.customerScanQueue.TryDequeue(out scan) || mScopeAPIQueue.internalScanQueue.TryDequeue(out scan)) { }
        }

        static Tuple<HttpStatusCode, string> Post(string path, string body)
        {
            return TestData.Post(Url + path, body);
        }

        static mScopeRequest Request(string account)
        {
            var request = TestData.Request(MarseConstants.ScanModeEnum.Lease);
            request.processParams.Account = account;
            return request;
        }

        [Fact]
        public void StaticSiteServesIndexAtRootAndNotFoundElsewhere()
        {
            var index = client.GetAsync(Url + "/").Result;
            Assert.Equal(HttpStatusCode.OK, index.StatusCode);
            Assert.Contains("<title>mScope</title>", index.Content.ReadAsStringAsync().Result);
            Assert.Equal(HttpStatusCode.NotFound, client.GetAsync(Url + "/missing.html").Result.StatusCode);
        }

        [Fact]
        public void ColumnsRouteAnswersTheColumnModels()
        {
            // This route accepts an empty body.
            var answer = Post("/getmscopereportcolumnsall", "");

            Assert.Equal(HttpStatusCode.OK, answer.Item1);
            Assert.Contains("lenderfee", JObject.Parse(answer.Item2)["ReportColumnsByTypes"].ToString());
        }

        [Fact]
        public void BuildOneReportAnswersTheReportItem()
        {
            // Builds the report request straight from the sample request and response, with no
            // scan.
            var request = Processor.GetmScopeReportRequest(Guid.NewGuid(), mScopeReportTypeEnum.Excel, TestData.Request(MarseConstants.ScanModeEnum.Lease), TestData.Response());

            var answer = Post("/buildonereport", JsonConvert.SerializeObject(request));

            Assert.Equal(HttpStatusCode.OK, answer.Item1);
            var item = JsonConvert.DeserializeObject<mScopeReportResponseItem>(answer.Item2);
            // The space in the report name becomes an underscore; the pattern leaves the hour
            // digits and the A or P letter open.
            Assert.Matches("^Weekly_scan_2026-12-01_..-00-00-.M.xlsx$", item.reportName);
            Assert.StartsWith("xlsxzip_", item.blobName);
            Assert.Contains("/1234/excelzip/xlsxzip_", item.reportUri);
        }

        [Fact]
        public void RunmScopeEnlistsTheTaskAndQueuesItByAccount()
        {
            // The two posts differ only in account, which decides which queue each process lands
            // in.
            var customer = JsonConvert.DeserializeObject<mScopeProcess>(Post("/runmscope", JsonConvert.SerializeObject(Request("1234"))).Item2);
            var internalScan = JsonConvert.DeserializeObject<mScopeProcess>(Post("/runmscope", JsonConvert.SerializeObject(Request("99123"))).Item2);

            Assert.Equal("mScope", customer.processName);
            Assert.Equal(taskProcess.taskState.Running, DLMTaskManager.getTask(customer.processId).state);
            // The internal task waits with a queue message while the customer task is already
            // running.
            Assert.Equal("in scan queue (2)", DLMTaskManager.getTask(internalScan.processId).message);
            Tuple<mScopeProcess, mScopeRequest> queued;
            Assert.True(mScopeAPIQueue.customerScanQueue.TryDequeue(out queued));
            Assert.Equal(customer.processId, queued.Item1.processId);
            Assert.True(mScopeAPIQueue.internalScanQueue.TryDequeue(out queued));
            Assert.Equal(internalScan.processId, queued.Item1.processId);
        }

        [Fact]
        public void RunmScopeRefusesAnAccountPastItsTaskLimit()
        {
            // Account 777 is used only here, so the task count starts from zero; twenty
            // enlistments succeed and the next one is refused.
            for (int i = 0; i < 20; i++)
                Assert.Equal(HttpStatusCode.OK, Post("/runmscope", JsonConvert.SerializeObject(Request("777"))).Item1);

            var answer = Post("/runmscope", JsonConvert.SerializeObject(Request("777")));

            Assert.Equal(HttpStatusCode.InternalServerError, answer.Item1);
            Assert.StartsWith("Can't enlist mScope process", answer.Item2);
        }

        [Fact]
        public void DequeueReportGivesCustomerResultsFirstThenInternalThenNothing()
        {
            var internalId = Guid.NewGuid();
            var customerId = Guid.NewGuid();
            // The internal entry is queued first, yet the customer entry comes out first, so
            // priority goes by queue, not arrival.
            mScopeAPIQueue.internalReportQueue.Enqueue(Tuple.Create(internalId, Request("99123"), TestData.Response()));
            mScopeAPIQueue.customerReportQueue.Enqueue(Tuple.Create(customerId, Request("1234"), TestData.Response()));

            var first = JsonConvert.DeserializeObject<Tuple<Guid, mScopeRequest, mScopeResponse>>(Post("/dequeuereport", "").Item2);
            var second = JsonConvert.DeserializeObject<Tuple<Guid, mScopeRequest, mScopeResponse>>(Post("/dequeuereport", "").Item2);

            Assert.Equal(customerId, first.Item1);
            Assert.Equal(2, first.Item3.Term.Length);
            Assert.Equal(internalId, second.Item1);
            Assert.Equal("99123", second.Item2.processParams.Account);
            // With both report queues empty the route answers 200 with an empty body.
            Assert.Equal(Tuple.Create(HttpStatusCode.OK, ""), Post("/dequeuereport", ""));
        }

        [Fact]
        public void SavedReportIsReadBackByProcessId()
        {
            var process = new mScopeProcess { processId = Guid.NewGuid() };
            var report = new mScopeReportResponse { rawjsonUri = "https://blob/raw.zip", Item = new System.Collections.Generic.List<mScopeReportResponseItem> { new mScopeReportResponseItem { reportName = "r.xlsx" } } };

            // Saves both the report JSON under the process id and a mScopeReport row named from
            // processParams.reportName for dealer 7.
            runmScopeProcess.saveReport(process, Request("1234"), report);

            var saved = JsonConvert.DeserializeObject<mScopeReportResponse>(runmScopeProcess.getReport(process.processId));
            Assert.Equal("https://blob/raw.zip", saved.rawjsonUri);
            Assert.Equal("r.xlsx", saved.Item[0].reportName);
            Assert.Equal("Weekly scan", TestData.Run("select Name from mScopeReport where DealershipId = 7 and CompetitiveVehicleSetId is null"));
            // An unknown process id reads back as null.
            Assert.Null(runmScopeProcess.getReport(Guid.NewGuid()));
        }

        [Fact]
        public void RunmScopeDebugPricesTheTrackedFormAndTheVehicleArrayForm()
        {
            var tracked = JsonConvert.DeserializeObject<mScopeResponse>(Post("/runmscopedebug", JsonConvert.SerializeObject(Request("1234"))).Item2);

            Assert.True(tracked.Success);
            Assert.Equal(new[] { 36, 24 }, tracked.Term.Select(t => t.Term));
            var item = tracked.Term[0].Item.Single();
            Assert.Contains(item.programInfo.Lender, new[] { "Honda Financial", "Ally" });
            // Spread is the compared payment minus the tracked payment, checked to two decimal
            // places.
            Assert.Equal(item.compareTo[0].programInfo.Payment - item.programInfo.Payment, item.compareTo[0].Spread.Value, 2);

            var request = Request("1234");
            // With trackVehicle null, the first array entry becomes the tracked vehicle and the
            // rest its comparisons.
            request.trackVehicle = null;
            request.Vehicle = JArray.Parse("[{ id: 5, Year: 2025, Make: 'Ford', Model: 'Escape', totalMSRP: 31000 }, { id: 6, Year: 2025, Make: 'Honda', Model: 'CR-V', totalMSRP: 33500 }, { id: 7, Year: 2024, Make: 'Toyota', Model: 'RAV4', totalMSRP: 32000 }]");
            var array = JsonConvert.DeserializeObject<mScopeResponse>(Post("/runmscopedebug", JsonConvert.SerializeObject(request)).Item2);

            Assert.Equal(5, array.Term[0].Item.Single().id);
            Assert.Equal(new[] { 6, 7 }, array.Term[0].Item[0].compareTo.Select(c => c.id));
            Assert.Equal(new[] { 5, 6, 7 }, array.Vehicle.Select(v => v.id).OrderBy(id => id));
            // An empty trackVehicle array falls back to the Vehicle array just like null.
            request.trackVehicle = new mScopeRequestVehicle[0];
            Assert.Equal(5, JsonConvert.DeserializeObject<mScopeResponse>(Post("/runmscopedebug", JsonConvert.SerializeObject(request)).Item2).Term[0].Item.Single().id);
        }

        [Fact]
        public void RunmScopeDebugAnswersTheErrorCodeWhenThePricingServiceCannotBeReached()
        {
            // The finally block restarts the listener even when an assertion fails.
            TestData.StopPricingService();
            try
            {
                var answer = Post("/runmscopedebug", JsonConvert.SerializeObject(Request("1234")));

                Assert.Equal(HttpStatusCode.InternalServerError, answer.Item1);
                // The body carries the ERROR_ID of the row logged for dealer 7; the database was
                // rebuilt for this test, so that row comes from this call.
                Assert.Equal($"Error Code: {TestData.Run("select ERROR_ID from ERROR_LOG where DEALERSHIP_ID = 7")}", answer.Item2);
            }
            finally
            {
                TestData.StartPricingService();
            }
        }

        [Fact]
        public void RunOneReportAnswersTheScannedReportItem()
        {
            var answer = Post("/runonereport", JsonConvert.SerializeObject(Request("1234")));

            Assert.Equal(HttpStatusCode.OK, answer.Item1);
            var item = JsonConvert.DeserializeObject<mScopeReportResponseItem>(answer.Item2);
            Assert.StartsWith("Test_", item.reportName);
            Assert.Contains("/1234/excelzip/xlsxzip_", item.reportUri);
            // The container is the account and the blob name is lower-cased under excelzip.
            var blob = TestData.Blob("1234", "excelzip/" + item.blobName.ToLower());
            // The upload can finish after the answer, so this polls up to 20 times 250 ms, about
            // five seconds.
            for (int i = 0; i < 20 && !blob.Exists(); i++)
                System.Threading.Thread.Sleep(250);
            Assert.True(blob.Exists());
        }

        [Fact]
        public void RunmScopeScanRanksTheTrackedLendersPerTermWithTheirSpread()
        {
            // Spreads on this route are measured against targetPayment, not against a tracked
            // vehicle.
            var request = new mScopeRunScanRequest
            {
                targetPayment = 400,
                trackLender = new mScopeLender { Lender = new[] { "Ally", "Chase" } },
                processParams = new mScopeParameters { Account = "1234" },
                Request = JObject.Parse("{ creditScore: 720, Term: 36, Vehicle: { Make: 'Honda', totalMSRP: 30000 } }")
            };

            var scan = JsonConvert.DeserializeObject<mScopeRunScanResponse>(Post("/runmscopescan", JsonConvert.SerializeObject(request)).Item2);

            var programs = scan.Term.Single(t => t.Term == 36).Program;
            // Ranks follow ascending payment; a second payment of 412.5 would give a spread of
            // 12.5.
            Assert.Equal(new[] { 1, 2 }, programs.Select(p => p.Rank));
            Assert.True(programs[0].Payment <= programs[1].Payment);
            Assert.Equal(programs[1].Payment - 400, programs[1].Spread, 2);
        }

        [Fact]
        public void RoutesAnswerMissingAndInvalidRequests()
        {
            // An empty body gives 400 on all four routes before any field is checked.
            foreach (var route in new[] { "/runmscope", "/runmscopedebug", "/runonereport", "/runmscopescan" })
                Assert.Equal(Tuple.Create(HttpStatusCode.BadRequest, "Request body is missing"), Post(route, ""));
            foreach (var route in new[] { "/runmscope", "/runmscopedebug", "/runonereport" })
            {
                // Messages are matched exactly, including the differing capital in "Request" and
                // "request".
                Assert.Equal(Tuple.Create(HttpStatusCode.InternalServerError, "Request.processParams cannot be null"), Post(route, "{\"ZIP\":60601}"));
                Assert.Equal(Tuple.Create(HttpStatusCode.InternalServerError, "request.processParams.Account cannot be null or empty"), Post(route, "{\"processParams\":{\"dealerId\":7}}"));
            }
            // The scan route checks Request and processParams.Account in its own way, with its own
            // messages.
            Assert.Equal(Tuple.Create(HttpStatusCode.InternalServerError, "Request.Request cannot be null"), Post("/runmscopescan", "{\"processParams\":{\"Account\":\"1234\"}}"));
            Assert.Equal(Tuple.Create(HttpStatusCode.InternalServerError, "Request.processParams.Account cannot be null"), Post("/runmscopescan", "{\"Request\":{}}"));
            // A body that is not JSON gives a 500 rather than a 400.
            Assert.Equal(HttpStatusCode.InternalServerError, Post("/runmscope", "not json").Item1);
        }
    }
}
