/*
 * Provides the shared fixtures for the web tests. These are a SQLite file rebuilt from a schema
 * script, a helper that runs one parameterized statement and returns its first value, a JSON
 * poster, a blob reference in the configured storage account, and builders for a sample scan
 * request and response. The pricing listener lives in a static field, so starting is skipped while
 * it runs and stopping clears it for the next start. The assembly attribute turns off xUnit
 * parallel runs, which keeps tests from sharing the one database file and listener at the same
 * time.
 */
using MARSE.Core;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using mScope.Core;
using mScope.Core.Response;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;
using SELRIVEX.Communication;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace mScope.Tests
{
    /// <summary>
    /// The test database (the App.config connection strings) made from the shipped schema, and
    /// sample requests and responses.
    /// </summary>
    public static class TestData
    {
        /// <summary>
        /// A relative path, so CreateDatabase and every Run call open the same file in the working
        /// directory.
        /// </summary>
        public const string DbFile = "mscope-test.db";
        /// <summary>
        /// One client is reused for every Post instead of being created per call.
        /// </summary>
        static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Null whenever no listener is running; StartPricingService and StopPricingService use
        /// that to track state.
        /// </summary>
        static HttpListener pricingService;

        /// <summary>
        /// The pricing stand-in on the test config's mScope.mScanAPIUrlREST, unless it already runs.
        /// </summary>
        public static void StartPricingService()
        {
            // Skipping when the field is set avoids starting a second listener on the same URL.
            if (pricingService == null)
                pricingService = mScanAPI.PricingService.Start(DefaultConfig.GetConfigValue("mScope.mScanAPIUrlREST"));
        }

        public static void StopPricingService()
        {
            // Must follow a start: with the field null this Close call throws. Clearing the field
            // afterwards lets the next start create a fresh listener.
            pricingService.Close();
            pricingService = null;
        }

        public static Tuple<HttpStatusCode, string> Post(string url, string body)
        {
            // Blocks on Result; a non-success status does not throw, so tests can assert 400 and
            // 500 answers from the returned status and body.
            var response = client.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json")).Result;
            return Tuple.Create(response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// A blob in the test config's storage account (Azurite, started by .ci/run).
        /// </summary>
        public static CloudBlockBlob Blob(string container, string path)
        {
            // Only builds references, so the blob need not exist yet; callers check Exists
            // themselves.
            return CloudStorageAccount.Parse(DefaultConfig.GetConfigValue("mScope.StorageConnectionString")).CreateCloudBlobClient().GetContainerReference(container).GetBlockBlobReference(path);
        }

        public static void CreateDatabase()
        {
            // File.Delete does not throw when the file is absent. Removing it first lets the
            // schema script create its tables on an empty database.
            File.Delete(DbFile);
            Run(File.ReadAllText("mScope.sql"));
        }

        public static object Run(string sql, params object[] nameValues)
        {
            using (var connection = new SqliteConnection($"Data Source={DbFile}"))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    // Arguments alternate name, value: Run("select Name from T where Id = @id",
                    // "@id", 7) adds one parameter. An odd count fails at nameValues[i + 1].
                    for (int i = 0; i < nameValues.Length; i += 2)
                        command.Parameters.Add(new SqliteParameter((string)nameValues[i], nameValues[i + 1]));
                    // Returns the first column of the first row, or null when the statement yields
                    // no rows.
                    return command.ExecuteScalar();
                }
            }
        }

        public static mScopeVehicleData Vehicle(int id, string year, string make, string model, double msrp)
        {
            // Codes derive from the id: id 2 gives msCode "MS2" and modelNumber "M2".
            return new mScopeVehicleData { id = id, msCode = "MS" + id, Year = year, Make = make, Model = model, Description = model + " LX", modelNumber = "M" + id, MSRP = msrp, vehicleClass = "Car", vehicleCategory = "Sedan" };
        }

        public static mScopeVehicleResponse Item(int id, string lender, double payment, double? spread, mScopeLegend legend, params mScopeVehicleResponse[] compareTo)
        {
            // An empty compareTo becomes null rather than an empty array; PVI is a tenth of the
            // payment, so 436 gives 43.6.
            return new mScopeVehicleResponse
            {
                itemId = id,
                id = id,
                Spread = spread,
                programInfo = new mScopeProgramInfo { Lender = lender, Legend = legend, Payment = payment, Rate = 0.0012, Residual = 58, PVI = payment / 10, calcType = MarseConstants.CalcTypeEnum.S },
                compareTo = compareTo.Length == 0 ? null : compareTo
            };
        }

        /// <summary>
        /// One tracked vehicle compared with two others over the terms 36 and 24.
        /// </summary>
        public static mScopeResponse Response()
        {
            // For term 36 the tracked payment is 436 and the compared ones are 426 and 456. Their
            // spreads of -10 and 20 equal the compared payment minus the tracked one.
            Func<int, mScopeTermResponse> term = t => new mScopeTermResponse
            {
                Term = t,
                Item = new[] { Item(1, "Honda Financial", 400 + t, null, mScopeLegend.Captive,
                    Item(2, "Ally", 390 + t, -10, mScopeLegend.NonCaptive), Item(3, "Chase", 420 + t, 20, mScopeLegend.NonCaptive)) }
            };
            // The vehicle ids 1 to 3 match the item ids used in each term.
            return new mScopeResponse
            {
                Success = true,
                Market = MarseConstants.LegacyMarketEnum.West,
                Term = new[] { term(36), term(24) },
                Vehicle = new[] { Vehicle(1, "2024", "Honda", "Accord", 30000), Vehicle(2, "2024", "Toyota", "Camry", 31000), Vehicle(3, "2023", "Nissan", "Altima", 28000) }
            };
        }

        public static mScopeRequestVehicle RequestVehicle(int id, int year, string make, string model, string description, double msrp, params mScopeRequestVehicle[] compareTo)
        {
            // Cash is a tenth of the MSRP, so 30000 gives 3000.
            return new mScopeRequestVehicle { id = id, itemId = id, Year = year, Make = make, Model = model, Description = description, MSCode = "MS" + id, modelNumber = "M" + id, totalMSRP = msrp, Cash = msrp / 10, compareTo = compareTo.Length == 0 ? null : compareTo };
        }

        public static mScopeRequest Request(MarseConstants.ScanModeEnum scanMode)
        {
            // WebTests depends on these values: the fixed timestamp and reportName shape the
            // report file name, dealerId 7 keys the database queries, and Account "1234" names the
            // blob container.
            return new mScopeRequest
            {
                ZIP = 2134,
                scanMode = scanMode,
                Request = new MarseRequest { callTimeStampLocalTimeZone = new DateTime(2026, 12, 1, 10, 0, 0), creditScore = new[] { 720 }, Lease = new MarseRequestLease { annualMileage = new[] { 12000 } }, Term = new[] { 36, 24 } },
                mScanAPIRequest = JObject.Parse("{ creditScore: 720, annualMileage: 12000, Term: [36, 24] }"),
                trackLender = new mScopeLender { Lender = new[] { "Honda Financial", "Ally" } },
                compareLender = new mScopeLender { Lender = new[] { "Chase" }, includeCaptive = true },
                trackVehicle = new[] { RequestVehicle(1, 2024, "Honda", "Accord", "Accord LX", 30000, RequestVehicle(2, 2024, "Toyota", "Camry", "Camry LE", 31000), RequestVehicle(3, 2023, "Nissan", "Altima", "Altima SV", 28000)) },
                processParams = new mScopeParameters { dealerId = 7, templateId = 3, Account = "1234", reportName = "Weekly scan", User = "tester", vehicleSetName = "Sedans", sortBy = mScopeSortTypeEnum.BestPayment, customerCash = 1500, desiredAdjustment = -250 }
            };
        }
    }
}
