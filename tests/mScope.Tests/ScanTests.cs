/*
 * Runs scans end to end. ExecuteGetData and Scans.Execute are called directly in this process. For
 * queued scans, the program executable runs in a second AppDomain, receives requests over HTTP,
 * and its worker builds, uploads and bills the reports. The static constructor starts the pricing
 * service and the program once for the test class. Queue posts a request and writes the history
 * row, and Finished polls the program's task through InProgram.ReadTask. Values cross between
 * domains through AppDomain data slots, because static state such as the task list exists
 * separately in each domain.
 */
using MARSE.Core;
using mScope.Core;
using mScope.Process;
using mScope.Web;
using Newtonsoft.Json;
using OfficeOpenXml;
using SELRIVEX.Redis;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace mScope.Tests
{
    /// <summary>
    /// Scans priced by the pricing stand-in: directly, and queued in the program itself
    /// (mScope.Web.exe run in its own application domain with program.config), whose report
    /// worker builds the reports and uploads them to Azurite.
    /// </summary>
    public class ScanTests
    {
        /// <summary>
        /// This is the base address that Queue posts requests to.
        /// </summary>
        const string ProgramUrl = "http://127.0.0.1:5280";
        /// <summary>
        /// The program's domain, whose data slots Finished and the tests read after each callback.
        /// </summary>
        static readonly AppDomain program;

        static ScanTests()
        {
            TestData.StartPricingService();
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // The domain uses the test folder as its base so it loads the same assemblies, but it
            // reads program.config as its configuration.
            program = AppDomain.CreateDomain("mScope.Web", null, new AppDomainSetup { ApplicationBase = folder, ConfigurationFile = Path.Combine(folder, "program.config") });
            // ExecuteAssembly blocks while the program runs, so it is started on a background
            // thread that does not keep the test process alive.
            new Thread(() => program.ExecuteAssembly(Path.Combine(folder, "mScope.Web.exe"))) { IsBackground = true }.Start();
        }

        public ScanTests()
        {
            TestData.StartPricingService();
            // The program shares this database, so the history and report rows checked later are
            // written into the database prepared here.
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
            // The task is enlisted under the process id before the call, so ExecuteGetData has a
            // task to report progress to, and the test reads it back afterwards.
            DLMTaskManager.EnlistTask(process.processId, "1234", "mScope", 20);
            var request = TestData.Request(MarseConstants.ScanModeEnum.Lease);
            // Request is cleared to show that ExecuteGetData fills it in, including the credit
            // score of 720.
            request.Request = null;

            var response = runmScopeProcess.ExecuteGetData(process, request);

            Assert.True(response.Success);
            Assert.Equal(new[] { 36, 24 }, response.Term.Select(t => t.Term));
            Assert.Equal(720, request.Request.creditScore.Single());
            var task = DLMTaskManager.getTask(process.processId);
            Assert.Equal("Progress (Calculating)", task.message);
            // After the call the task is expected to show position 1 of a total of 2.
            Assert.Equal(1, task.position);
            Assert.Equal(2, task.total);
        }

        [Fact]
        public void ExecuteMergesBatchTermsSortsItemsAndKeepsEachVehicleOnce()
        {
            var request = TestData.Request(MarseConstants.ScanModeEnum.Lease);
            // The rivals function builds new rival objects for each tracked vehicle, so no
            // instance is shared between them.
            Func<mScopeRequestVehicle[]> rivals = () => new[] { Vehicle(10, 2023, "Nissan", "Altima", "SV"), Vehicle(11, 2025, "Kia", "K5", "LXS"), Vehicle(12, 2025, "Kia", "EV6", "Light") };
            request.trackVehicle = new[] { Vehicle(1, 2024, "Honda", "Accord", "LX", rivals()), Vehicle(2, 2025, "Toyota", "Camry", "LE", rivals()),
                Vehicle(3, 2025, "Honda", "Civic", "Sport", rivals()), Vehicle(4, 2025, "Honda", "Civic", "EX", rivals()) };

            var response = Scans.Execute(Guid.NewGuid(), request);

            // Both terms must be present. Their order is not part of the check, so they are sorted
            // first.
            Assert.Equal(new[] { 24, 36 }, response.Term.Select(t => t.Term).OrderBy(t => t));
            foreach (var term in response.Term)
            {
                // In each term the items come out in descending id order, and so does each
                // compareTo list.
                Assert.Equal(new[] { 4, 3, 2, 1 }, term.Item.Select(i => i.id));
                Assert.All(term.Item, i => Assert.Equal(new[] { 12, 11, 10 }, i.compareTo.Select(c => c.id)));
            }
            // The rivals appear under all four tracked vehicles, yet each of the seven distinct
            // ids is listed only once.
            Assert.Equal(new[] { 1, 2, 3, 4, 10, 11, 12 }, response.Vehicle.Select(v => v.id).OrderBy(id => id));
            Assert.Equal(MarseConstants.LegacyMarketEnum.Northeast, response.Market);
        }

        /// <summary>
        /// Posts the request to the program's /runmscope (retrying while it starts) and writes the
        /// history row the dealer portal keeps for the process id.
        /// </summary>
        static Guid Queue(mScopeRequest request)
        {
            mScopeProcess process = null;
            // Up to 50 attempts are made, 200 ms apart, while the program starts. An
            // AggregateException from the post means it is not reachable yet, so the loop tries
            // again.
            for (int i = 0; i < 50 && process == null; i++, Thread.Sleep(200))
                try { process = JsonConvert.DeserializeObject<mScopeProcess>(TestData.Post(ProgramUrl + "/runmscope", JsonConvert.SerializeObject(request)).Item2); }
                catch (AggregateException) { }
            // If no attempt succeeded, process is still null and reading processId here throws,
            // which fails the test.
            TestData.Run("insert into MSCOPE_REPORT_HISTORY (PROCESS_ID, DEALERSHIP_ID) values (@id, 7)", "@id", process.processId);
            return process.processId;
        }

        /// <summary>
        /// Waits for the program's task to finish and gives its state and its message or error.
        /// </summary>
        static Tuple<taskProcess.taskState, string> Finished(Guid processId)
        {
            // ReadTask takes no parameters, so the process id reaches it through the program
            // domain's data slot.
            program.SetData("processId", processId);
            // Polls up to 60 times, 500 ms apart. Only Completed or Failed ends the wait, and
            // otherwise the method throws a TimeoutException carrying the id.
            for (int i = 0; i < 60; i++, Thread.Sleep(500))
            {
                program.DoCallBack(InProgram.ReadTask);
                var state = (taskProcess.taskState)program.GetData("state");
                if (state == taskProcess.taskState.Completed || state == taskProcess.taskState.Failed)
                    return Tuple.Create(state, (string)program.GetData("text"));
            }
            throw new TimeoutException(processId.ToString());
        }

        /// <summary>
        /// Runs in the program's domain (outside ScanTests, whose type initializer starts the program).
        /// </summary>
        static class InProgram
        {
            public static void ReadTask()
            {
                // This runs inside the program's domain, so DLMTaskManager here is the program's
                // copy and not the test's.
                var task = DLMTaskManager.getTask((Guid)AppDomain.CurrentDomain.GetData("processId"));
                AppDomain.CurrentDomain.SetData("state", task.state);
                AppDomain.CurrentDomain.SetData("text", task.state == taskProcess.taskState.Failed ? task.error : task.message);
                // Reads the private static currentReports field by reflection, so the test can
                // tell whether the worker still holds a report task for this process.
                var tracked = (ConcurrentDictionary<Guid, Task>)typeof(mScopeReportHelper).GetField("currentReports", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                AppDomain.CurrentDomain.SetData("tracked", tracked.ContainsKey(task.processId));
            }
        }

        [Fact]
        public void QueuedLeaseReportIsBuiltUploadedSavedAndBilled()
        {
            var request = TestData.Request(MarseConstants.ScanModeEnum.Lease);
            // With generateJSON set, the raw JSON is uploaded too, and the test checks that the
            // blob at rawjsonUri exists.
            request.processParams.generateJSON = true;

            var processId = Queue(request);

            Assert.Equal(Tuple.Create(taskProcess.taskState.Completed, "Done"), Finished(processId));
            // Once the task is complete, the worker must no longer be tracking the process.
            Assert.False((bool)program.GetData("tracked"));
            Assert.Equal(true, TestData.Run("select BILLABLE from MSCOPE_REPORT_HISTORY where PROCESS_ID = @id", "@id", processId));
            var report = JsonConvert.DeserializeObject<mScopeReportResponse>(runmScopeProcess.getReport(processId));
            Assert.True(AzureBlob.blobExists(report.rawjsonUri));
            var zip = new MemoryStream();
            // The zip is read from the "1234" container under excelzip/ using the lower-cased blob
            // name. Its entry named reportName holds the workbook.
            TestData.Blob("1234", "excelzip/" + report.Item.Single().blobName.ToLower()).DownloadToStream(zip);
            var workbook = new MemoryStream();
            new ZipArchive(zip).Entries.Single(e => e.FullName == report.Item[0].reportName).Open().CopyTo(workbook);
            using (var excel = new ExcelPackage(workbook))
            {
                Assert.Equal(new[] { "Report Info", "24", "36" }, excel.Workbook.Worksheets.Select(w => w.Name));
                Assert.Single(excel.Workbook.Worksheets["Report Info"].Drawings);
            }
        }

        [Fact]
        public void QueuedFinanceRequestIsCompletedAndBilledWithoutAReport()
        {
            var processId = Queue(TestData.Request(MarseConstants.ScanModeEnum.Finance));

            Assert.Equal(Tuple.Create(taskProcess.taskState.Completed, "Done"), Finished(processId));
            Assert.Equal(true, TestData.Run("select BILLABLE from MSCOPE_REPORT_HISTORY where PROCESS_ID = @id", "@id", processId));
            // A finance scan is expected to complete and be billed, but it stores no report row.
            Assert.Null(runmScopeProcess.getReport(processId));
        }

        [Fact]
        public void FailedReportBuildFailsItsTaskWithTheErrorCodeAndTheWorkerGoesOn()
        {
            var broken = TestData.Request(MarseConstants.ScanModeEnum.Lease);
            // A tracked vehicle without an MSCode is expected to make the report build fail.
            broken.trackVehicle[0].MSCode = null;

            var brokenId = Queue(broken);
            // A second scan is queued right after the broken one to show that the worker keeps
            // processing after a failure.
            var nextId = Queue(TestData.Request(MarseConstants.ScanModeEnum.Finance));

            var failed = Finished(brokenId);
            // The failed task's error must be the "Error Code: n" text for the logged
            // AggregateException row, the same format that handleException returns.
            Assert.Equal(Tuple.Create(taskProcess.taskState.Failed, $"Error Code: {TestData.Run("select ERROR_ID from ERROR_LOG where CLASS = 'System.AggregateException'")}"), failed);
            // The failed run must not be billable.
            Assert.Equal(false, TestData.Run("select BILLABLE from MSCOPE_REPORT_HISTORY where PROCESS_ID = @id", "@id", brokenId));
            Assert.Equal(taskProcess.taskState.Completed, Finished(nextId).Item1);
        }
    }
}
