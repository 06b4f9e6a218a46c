using MARSE.Core;
using mScope.Core;
using mScope.Web;
using Newtonsoft.Json;
using SELRIVEX.Redis;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace mScope.Tests
{
    /// <summary>
    /// Scans priced by the pricing stand-in: directly, and queued in the program itself
    /// (mScope.Web.exe run in its own application domain with program.config).
    /// </summary>
    public class ScanTests
    {
        const string ProgramUrl = "http://127.0.0.1:5280";

        static ScanTests()
        {
            TestData.StartPricingService();
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            var domain = AppDomain.CreateDomain("mScope.Web", null, new AppDomainSetup { ApplicationBase = folder, ConfigurationFile = Path.Combine(folder, "program.config") });
            new Thread(() => domain.ExecuteAssembly(Path.Combine(folder, "mScope.Web.exe"))) { IsBackground = true }.Start();
        }

        public ScanTests()
        {
            TestData.StartPricingService();
            TestData.CreateDatabase();
        }

        static mScopeRequestVehicle Vehicle(int id, int year, string make, string model, string description, params mScopeRequestVehicle[] compareTo)
        {
            return TestData.RequestVehicle(id, year, make, model, description, 30000, compareTo);
        }

        [Fact]
        public void ExecuteGetDataConvertsPricesAndReportsProgress()
        {
            var process = new mScopeProcess { processId = Guid.NewGuid() };
            DLMTaskManager.EnlistTask(process.processId, "1234", "mScope", 20);
            var request = TestData.Request(MarseConstants.ScanModeEnum.Lease);
            request.Request = null;

            var response = runmScopeProcess.ExecuteGetData(process, request);

            Assert.True(response.Success);
            Assert.Equal(new[] { 36, 24 }, response.Term.Select(t => t.Term));
            Assert.Equal(720, request.Request.creditScore.Single());
            var task = DLMTaskManager.getTask(process.processId);
            Assert.Equal("Progress (Calculating)", task.message);
            Assert.Equal(1, task.position);
            Assert.Equal(2, task.total);
        }

        [Fact]
        public void ExecuteMergesBatchTermsSortsItemsAndKeepsEachVehicleOnce()
        {
            var request = TestData.Request(MarseConstants.ScanModeEnum.Lease);
            Func<mScopeRequestVehicle[]> rivals = () => new[] { Vehicle(10, 2023, "Nissan", "Altima", "SV"), Vehicle(11, 2025, "Kia", "K5", "LXS"), Vehicle(12, 2025, "Kia", "EV6", "Light") };
            request.trackVehicle = new[] { Vehicle(1, 2024, "Honda", "Accord", "LX", rivals()), Vehicle(2, 2025, "Toyota", "Camry", "LE", rivals()),
                Vehicle(3, 2025, "Honda", "Civic", "Sport", rivals()), Vehicle(4, 2025, "Honda", "Civic", "EX", rivals()) };

            var response = Scans.Execute(Guid.NewGuid(), request);

            Assert.Equal(new[] { 24, 36 }, response.Term.Select(t => t.Term).OrderBy(t => t));
            foreach (var term in response.Term)
            {
                Assert.Equal(new[] { 4, 3, 2, 1 }, term.Item.Select(i => i.id));
                Assert.All(term.Item, i => Assert.Equal(new[] { 12, 11, 10 }, i.compareTo.Select(c => c.id)));
            }
            Assert.Equal(new[] { 1, 2, 3, 4, 10, 11, 12 }, response.Vehicle.Select(v => v.id).OrderBy(id => id));
            Assert.Equal(MarseConstants.LegacyMarketEnum.Northeast, response.Market);
        }

        [Fact]
        public void QueuedScanIsPricedAndWaitsInDequeueReport()
        {
            var request = TestData.Request(MarseConstants.ScanModeEnum.Lease);
            request.Request = null;
            mScopeProcess process = null;
            for (int i = 0; i < 50 && process == null; i++, Thread.Sleep(200))
                try { process = JsonConvert.DeserializeObject<mScopeProcess>(TestData.Post(ProgramUrl + "/runmscope", JsonConvert.SerializeObject(request)).Item2); }
                catch (AggregateException) { }

            Tuple<Guid, mScopeRequest, mScopeResponse> queued = null;
            for (int i = 0; i < 40 && queued == null; i++, Thread.Sleep(500))
                queued = JsonConvert.DeserializeObject<Tuple<Guid, mScopeRequest, mScopeResponse>>(TestData.Post(ProgramUrl + "/dequeuereport", "").Item2);

            Assert.Equal(process.processId, queued.Item1);
            Assert.Equal(720, queued.Item2.Request.creditScore.Single());
            Assert.Equal(new[] { 36, 24 }, queued.Item3.Term.Select(t => t.Term).OrderByDescending(t => t));
        }
    }
}
