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
using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;

namespace mScope.Tests
{
    /// <summary>
    /// The routes, through the stand-in host running App's pipeline on the test config's
    /// mScope.UrlREST (the scan and report workers are off there).
    /// </summary>
    public class WebTests
    {
        static readonly string Url = DefaultConfig.GetConfigValue("mScope.UrlREST");
        static readonly HttpClient client = new HttpClient();

        static WebTests()
        {
            WebApp.Start(Url, app => new App().Configuration(app));
        }

        public WebTests()
        {
            TestData.CreateDatabase();
            Tuple<mScopeProcess, mScopeRequest> scan;
            while (mScopeAPIQueue.customerScanQueue.TryDequeue(out scan) || mScopeAPIQueue.internalScanQueue.TryDequeue(out scan)) { }
        }

        static Tuple<HttpStatusCode, string> Post(string path, string body)
        {
            var response = client.PostAsync(Url + path, new StringContent(body, Encoding.UTF8, "application/json")).Result;
            return Tuple.Create(response.StatusCode, response.Content.ReadAsStringAsync().Result);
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
            var answer = Post("/getmscopereportcolumnsall", "");

            Assert.Equal(HttpStatusCode.OK, answer.Item1);
            Assert.Contains("lenderfee", JObject.Parse(answer.Item2)["ReportColumnsByTypes"].ToString());
        }

        [Fact]
        public void BuildOneReportAnswersTheReportItem()
        {
            var request = Processor.GetmScopeReportRequest(Guid.NewGuid(), mScopeReportTypeEnum.Excel, TestData.Request(MarseConstants.ScanModeEnum.Lease), TestData.Response());

            var answer = Post("/buildonereport", JsonConvert.SerializeObject(request));

            Assert.Equal(HttpStatusCode.OK, answer.Item1);
            var item = JsonConvert.DeserializeObject<mScopeReportResponseItem>(answer.Item2);
            Assert.Matches("^Weekly_scan_2026-12-01_..-00-00-.M.xlsx$", item.reportName);
            Assert.StartsWith("xlsxzip_", item.blobName);
            Assert.Contains("/1234/excelzip/xlsxzip_", item.reportUri);
        }

        [Fact]
        public void RunmScopeEnlistsTheTaskAndQueuesItByAccount()
        {
            var customer = JsonConvert.DeserializeObject<mScopeProcess>(Post("/runmscope", JsonConvert.SerializeObject(Request("1234"))).Item2);
            var internalScan = JsonConvert.DeserializeObject<mScopeProcess>(Post("/runmscope", JsonConvert.SerializeObject(Request("99123"))).Item2);

            Assert.Equal("mScope", customer.processName);
            Assert.Equal(taskProcess.taskState.Running, DLMTaskManager.getTask(customer.processId).state);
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
            mScopeAPIQueue.internalReportQueue.Enqueue(Tuple.Create(internalId, Request("99123"), TestData.Response()));
            mScopeAPIQueue.customerReportQueue.Enqueue(Tuple.Create(customerId, Request("1234"), TestData.Response()));

            var first = JsonConvert.DeserializeObject<Tuple<Guid, mScopeRequest, mScopeResponse>>(Post("/dequeuereport", "").Item2);
            var second = JsonConvert.DeserializeObject<Tuple<Guid, mScopeRequest, mScopeResponse>>(Post("/dequeuereport", "").Item2);

            Assert.Equal(customerId, first.Item1);
            Assert.Equal(2, first.Item3.Term.Length);
            Assert.Equal(internalId, second.Item1);
            Assert.Equal("99123", second.Item2.processParams.Account);
            Assert.Equal(Tuple.Create(HttpStatusCode.OK, ""), Post("/dequeuereport", ""));
        }

        [Fact]
        public void SavedReportIsReadBackByProcessId()
        {
            var process = new mScopeProcess { processId = Guid.NewGuid() };
            var report = new mScopeReportResponse { rawjsonUri = "https://blob/raw.zip", Item = new System.Collections.Generic.List<mScopeReportResponseItem> { new mScopeReportResponseItem { reportName = "r.xlsx" } } };

            runmScopeProcess.saveReport(process, Request("1234"), report);

            var saved = JsonConvert.DeserializeObject<mScopeReportResponse>(runmScopeProcess.getReport(process.processId));
            Assert.Equal("https://blob/raw.zip", saved.rawjsonUri);
            Assert.Equal("r.xlsx", saved.Item[0].reportName);
            Assert.Equal("Weekly scan", TestData.Run("select Name from mScopeReport where DealershipId = 7 and CompetitiveVehicleSetId is null"));
            Assert.Null(runmScopeProcess.getReport(Guid.NewGuid()));
        }

        [Fact]
        public void RoutesAnswerMissingAndInvalidRequests()
        {
            foreach (var route in new[] { "/runmscope", "/runmscopedebug", "/runonereport", "/runmscopescan" })
                Assert.Equal(Tuple.Create(HttpStatusCode.BadRequest, "Request body is missing"), Post(route, ""));
            foreach (var route in new[] { "/runmscope", "/runmscopedebug", "/runonereport" })
            {
                Assert.Equal(Tuple.Create(HttpStatusCode.InternalServerError, "Request.processParams cannot be null"), Post(route, "{\"ZIP\":60601}"));
                Assert.Equal(Tuple.Create(HttpStatusCode.InternalServerError, "request.processParams.Account cannot be null or empty"), Post(route, "{\"processParams\":{\"dealerId\":7}}"));
            }
            Assert.Equal(Tuple.Create(HttpStatusCode.InternalServerError, "Request.Request cannot be null"), Post("/runmscopescan", "{\"processParams\":{\"Account\":\"1234\"}}"));
            Assert.Equal(Tuple.Create(HttpStatusCode.InternalServerError, "Request.processParams.Account cannot be null"), Post("/runmscopescan", "{\"Request\":{}}"));
            Assert.Equal(HttpStatusCode.InternalServerError, Post("/runmscope", "not json").Item1);
        }
    }
}
