/*
 * Checks the processing layer one feature at a time: reading a stored report, logging exceptions
 * to ERROR_LOG, the residual cap on Deal, deep copies of requests, blob uploads to local
 * development storage, and zip building. xUnit builds a new instance for every test, so the
 * constructor's TestData.CreateDatabase call runs before each one. One test deletes the database
 * file to force the logging fallback, so the tests that follow depend on that call.
 */
using MARSE.Core;
using mScope.Core;
using mScope.Process;
using SELRIVEX.Communication;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace mScope.Tests
{
    public class ProcessTests
    {
        public ProcessTests()
        {
            // This runs before every test, including the ones that follow the test that deletes
            // TestData.DbFile.
            TestData.CreateDatabase();
        }

        [Fact]
        public void GetReportReadsTheStoredRowByProcessId()
        {
            var processId = Guid.NewGuid();
            // The row belongs to dealership 7, and its Data column holds the JSON that getReport
            // must return unchanged.
            TestData.Run("insert into mScopeReport (DealershipId, ProcessId, VehicleSetId, Name, Data) values (7, @id, 1, 'r', '{\"rawjsonUri\":\"u\"}')", "@id", processId);

            Assert.Equal("{\"rawjsonUri\":\"u\"}", Processor.getReport(processId));
            // An unknown process id yields null rather than an exception.
            Assert.Null(Processor.getReport(Guid.NewGuid()));
        }

        [Fact]
        public void HandleExceptionLogsARowAndReturnsItsCode()
        {
            // The dealership id and application name given here must be stored in the log row that
            // the next query looks for.
            var message = new InvalidOperationException("pricing failed").handleException(7, "mScopeTest");

            // The query matches on message, dealer, application, the exception's full type name
            // and a set timestamp, so each of these fields must have been written.
            var id = Convert.ToInt32(TestData.Run("select max(ERROR_ID) from ERROR_LOG where MESSAGE = 'pricing failed' and DEALERSHIP_ID = 7 and APPLICATION = 'mScopeTest' and CLASS = 'System.InvalidOperationException' and CREATED_TS is not null"));
            Assert.Equal($"Error Code: {id}", message);
            // With no arguments a row is still logged, and the returned code must be the next id.
            // For example, if the first row got id 1, this call must return "Error Code: 2".
            Assert.Equal($"Error Code: {id + 1}", new Exception("again").handleException());
        }

        [Fact]
        public void HandleExceptionReturnsTheMessageWhenTheLogCannotBeReached()
        {
            // Without the database file the log insert cannot succeed, so handleException must
            // take its fallback path.
            File.Delete(TestData.DbFile);

            // The fallback text must carry the message of every inner exception of the aggregate,
            // not only the first.
            var message = new AggregateException(new Exception("first"), new Exception("second")).handleException();

            Assert.Contains("first", message);
            Assert.Contains("second", message);
            // A null exception gives null instead of throwing.
            Assert.Null(((Exception)null).handleException());
        }

        [Fact]
        public void MaxCappedResidualAddsTheAllowanceToAPercentOrDollarResidual()
        {
            // Percent residual: the expected 60 is 55 plus the 2-point mileage adjustment plus the
            // allowance of 3.
            Assert.Equal(60, new Deal { OriginalResidual = 55, BaseResidual = 55, ResidualMileageAdjustmentPct = 2 }.getMaxCappedResidual(3), 6);
            // Dollar residual: 30000 of an adjusted MSRP of 50000 is 60 percent, and adding the
            // allowance of 3 gives 63.
            Assert.Equal(63, new Deal { OriginalResidual = 30000, Residual = 30000, AdjustedMSRP = 50000 }.getMaxCappedResidual(3), 6);
            // When AdjustedMSRP is left at its default, the expected result is 0.
            Assert.Equal(0, new Deal { OriginalResidual = 30000, Residual = 30000 }.getMaxCappedResidual(3));
        }

        [Fact]
        public void DeepCopyGivesAnIndependentRequest()
        {
            // TestData.Request supplies the other values checked below: a tracked vehicle with two
            // compareTo entries, the lender list, credit score 720 and the report name.
            var source = TestData.Request(MarseConstants.ScanModeEnum.Lease);
            source.Request.Vehicle = new MarseRequestVehicle { Make = "Honda", totalMSRP = 30000, usedValue = new[] { new UsedVehicleValue { Type = "Trade", Value = 9000 } } };
            source.trackVehicle[0].Equipment = new[] { new MarseVehicleAdd { Name = "Roof", Price = 900 } };
            source.processParams.tgtAcquisition = new mScopeTargetAcquisionRequest { spreadValue = 5, lowerPayment = new mScopeTargetAcquisionCriteria { residualPct = 60 }, roundTo = new mScopeTargetAcquisionRoundTo { Rebate = 50 } };

            // Every nested level of the copy is changed below, and the source is then checked for
            // its old values, so any array or object shared by reference would fail an assert.
            var copy = source.deepCopy();
            copy.trackVehicle[0].Equipment[0].Price = 1;
            copy.trackVehicle[0].Make = "Kia";
            copy.trackVehicle[0].compareTo[0].Make = "Kia";
            copy.trackLender.Lender[0] = "Other";
            copy.Request.Vehicle.usedValue[0].Value = 1;
            copy.Request.creditScore[0] = 1;
            copy.processParams.tgtAcquisition.lowerPayment.residualPct = 1;
            copy.processParams.tgtAcquisition.roundTo.Rebate = 1;

            Assert.Equal(900, source.trackVehicle[0].Equipment[0].Price);
            Assert.Equal("Honda", source.trackVehicle[0].Make);
            // Fields that were not changed must carry over into the copy, such as totalMSRP, the
            // compareTo ids and Cash.
            Assert.Equal(30000, copy.trackVehicle[0].totalMSRP);
            Assert.Equal(new[] { 2, 3 }, copy.trackVehicle[0].compareTo.Select(c => c.id));
            Assert.Equal(3100, copy.trackVehicle[0].compareTo[0].Cash);
            Assert.Equal("Toyota", source.trackVehicle[0].compareTo[0].Make);
            Assert.Equal("Honda Financial", source.trackLender.Lender[0]);
            Assert.Equal(9000, source.Request.Vehicle.usedValue[0].Value);
            Assert.Equal("Honda", copy.Request.Vehicle.Make);
            Assert.Equal(720, source.Request.creditScore[0]);
            Assert.Equal(60, source.processParams.tgtAcquisition.lowerPayment.residualPct);
            Assert.Equal(50, source.processParams.tgtAcquisition.roundTo.Rebate);
            Assert.Equal("Weekly scan", copy.processParams.reportName);
            Assert.Null(((mScopeRequest)null).deepCopy());
        }

        [Fact]
        public void BlobsUploadFromAFileAndAStringAndAreFoundByTheirUri()
        {
            File.WriteAllText("upload.txt", "from a file");

            // The container and blob names are given in mixed case on purpose.
            var fileUri = AzureBlob.Upload("upload.txt", "Tests/Upload.TXT", "Blob-Tests");
            var textUri = AzureBlob.uploadString("from a string", "tests/text.txt", "blob-tests");

            // The URI must come back lower-cased, so "Blob-Tests" and "Tests/Upload.TXT" become
            // /blob-tests/tests/upload.txt.
            Assert.EndsWith("/blob-tests/tests/upload.txt", fileUri);
            Assert.Equal("from a file", TestData.Blob("blob-tests", "tests/upload.txt").DownloadText());
            Assert.Equal("from a string", TestData.Blob("blob-tests", "tests/text.txt").DownloadText());
            Assert.True(AzureBlob.blobExists(textUri));
            // Only the blob name is changed in a valid URI, so a false result shows that
            // blobExists checks the blob itself and not just the container.
            Assert.False(AzureBlob.blobExists(textUri.Replace("text.txt", "missing.txt")));
        }

        [Fact]
        public void CombinedReportFailsWhenItsUploadFails()
        {
            // This settings object belongs to the configuration the whole test process reads, so
            // any change is seen by other tests.
            var storage = DefaultConfig.Configuration.AppSettings.Settings["mScope.StorageConnectionString"];
            storage.Value = "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=a2V5;BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1";
            try
            {
                // The upload failure must surface as an AggregateException from
                // executeCombineRequest.
                Assert.Throws<AggregateException>(() => Processor.executeCombineRequest(Guid.NewGuid(), TestData.Request(MarseConstants.ScanModeEnum.Lease), TestData.Response()));
            }
            finally
            {
                // The setting is restored in finally so that later tests get development storage
                // back even when the assert fails.
                storage.Value = "UseDevelopmentStorage=true";
            }
        }

        [Fact]
        public void ZipHoldsOneNamedEntry()
        {
            // The string overload and the byte overload get the same JSON text, and each must
            // produce an archive with that text under the entry name data.json.
            foreach (var zip in new[] { Compressor.ZIP("{\"a\":1}", "data.json"), Compressor.ZIP(new byte[] { (byte)'{', (byte)'"', (byte)'a', (byte)'"', (byte)':', (byte)'1', (byte)'}' }, "data.json") })
            {
                // Single throws when the entry is missing or appears twice, so this also checks
                // that the name occurs exactly once.
                using (var archive = new ZipArchive(new MemoryStream(zip)))
                using (var reader = new StreamReader(archive.Entries.Single(e => e.FullName == "data.json").Open()))
                    Assert.Equal("{\"a\":1}", reader.ReadToEnd());
            }
        }
    }
}
