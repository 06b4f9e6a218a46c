/*
 * Coordinates mScope scans and their reports. Raw mScanAPI requests are converted to MarseRequest
 * by POSTing them to a remote endpoint whose URLs are read lazily from DefaultConfig, and scans
 * then run through Scans.Execute. For lease scans, executeCombineRequest uploads the zipped raw
 * JSON and builds the Excel report in parallel, collecting both into one mScopeReportResponse.
 * Report items get their file name, blob name and URI from getmScopeReportResponseItem before
 * composerGroupedMakeModel produces the bytes, which are zipped and uploaded under the account's
 * container. processDebugRequest prepares tracked vehicles and runs a scan, reporting failures
 * through handleException.
 */
using MARSE.Core;
using mScope.Core;
using mScope.Process;
using mScope.Process.Excel;
using mScope.Process.Reports;
using SELRIVEX.Communication;
using SELRIVEX.Communication.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;


namespace mScope
{
    public static class Processor
    {
        private static string _mScanAPIURL;
        /// <summary>
        /// Reads the config value on first use and caches it in the static field; a null config
        /// value is read again on every access.
        /// </summary>
        private static string mScanAPIURL
        {
            get
            {
                if (_mScanAPIURL == null)
                {
                    _mScanAPIURL = DefaultConfig.GetConfigValue("mScope.mScanAPIUrlREST");
                }
                return _mScanAPIURL;
            }
        }
        private static string _mScopeAPIURL;
        public static string mScopeAPIURL
        {
            get
            {
                if (_mScopeAPIURL == null)
                {
                    _mScopeAPIURL = DefaultConfig.GetConfigValue("mScope.UrlREST");
                }
                return _mScopeAPIURL;
            }
        }
        private static string _mScopeUrlRESTAPI;
        public static string mScopeMainAPIURL
        {
            get
            {
                if (_mScopeUrlRESTAPI == null)
                {
                    _mScopeUrlRESTAPI = DefaultConfig.GetConfigValue("mScope.UrlRESTAPI");
                }
                return _mScopeUrlRESTAPI;
            }
        }

        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Static queues of request/response pairs, shared process-wide; ConcurrentQueue lets
        /// several threads enqueue and dequeue without extra locking.
        /// </summary>
        public static ConcurrentQueue<Tuple<mScopeReportRequest, mScopeReportResponse>> reportQueue
            = new ConcurrentQueue<Tuple<mScopeReportRequest, mScopeReportResponse>>();

        public static ConcurrentQueue<Tuple<mScopeProcess, mScopeRequest>> reportRequestQueue
            = new ConcurrentQueue<Tuple<mScopeProcess, mScopeRequest>>();

        #region Just leave this code here for mScope.Web
        /// <summary>
        /// Reads the Data column of the mScopeReport row for processId from the "Dealership"
        /// connection; the result stays null when no row is found or the column is DB null.
        /// </summary>
        public static string getReport(Guid processId)
        {
            string result = null;
            SELRIVEX.SQL.SQLClient sqlClient = @"
                select Data from mScopeReport
                where
                ProcessId=@processid
            ";
            sqlClient.ConnectionString = SELRIVEX.SQL.SQLClient.GetConnectionString("Dealership");
            sqlClient.addPrm("@processid", processId);
            sqlClient.Execute(reader => {
                if (!reader.IsDBNull(0))
                {
                    result = reader.GetString(0);
                }
            }, false);
            return result;
        }
        #endregion

        public static mScopeReportResponse executeCombineRequest(Guid processId, mScopeRequest request, mScopeResponse rawjson)
        {
            // Only lease scans with both processParams and a converted Request are combined;
            // anything else returns null before any task starts.
            if (request?.processParams == null || request?.Request == null || request?.scanMode != MarseConstants.ScanModeEnum.Lease)
            {
                return null;
            }
            mScopeReportResponse result = new mScopeReportResponse();

            // Only Excel is built here; each type added to this array adds one more parallel
            // report task.
            mScope.Core.mScopeReportTypeEnum[] reportTypes = new mScope.Core.mScopeReportTypeEnum[] { mScope.Core.mScopeReportTypeEnum.Excel};

            if (rawjson == null)
            {
                return null;
            }

            var tasks = new List<Task>();

            // The JSON upload and the report builds run concurrently and both write into the same
            // result object, which UploadJSON gives its rawjsonUri. WaitAll holds the return until
            // every task ends and throws an AggregateException if any of them failed.
            tasks.Add(Task.Run(() => {
                UploadJSON(processId, request, rawjson, result);
            }));


            // Report tasks enqueue from different threads. buildOneReport returns null when
            // composing gives no data, and that null is still enqueued and ends up in result.Item.
            ConcurrentQueue<mScopeReportResponseItem> uploads = new ConcurrentQueue<mScopeReportResponseItem>();

            foreach (var reporttype in reportTypes)
            {
                tasks.Add(Task.Run(() =>
                {
                    // runSync true makes the zip and upload finish inside this task, so the blob
                    // exists by the time WaitAll returns and any upload error reaches WaitAll.
                    var report = buildOneReport(GetmScopeReportRequest(processId, reporttype, request, rawjson), result, true);
                    uploads.Enqueue(report);
                }));
            }

            Task.WaitAll(tasks.ToArray());
            logger.Debug("Reports are complete");
            result.Item = uploads.ToList();
            return result;
        }

        public static void UploadJSON(Guid processId, mScopeRequest request, mScopeResponse rawjson, mScopeReportResponse reportResponse)
        {
            if (rawjson == null)
            {
                return;
            }
            
            var now = DateTime.UtcNow;
            // DateTime.MaxValue minus now is a TimeSpan whose text, with '.' and ':' removed,
            // leaves digits only; a later time gives a smaller number.
            var uniqueKey = (DateTime.MaxValue - now).ToString().Replace(".", "").Replace(":", "");
            
            // Nothing is uploaded unless generateJSON is set.
            if (request.processParams.generateJSON)
            {
                // Null and default-valued members are left out of the stored JSON.
                var json = JsonConvert.SerializeObject(rawjson, new JsonSerializerSettings() {NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore});
                try
                {
                    byte[] compressdata = Compressor.ZIP(
                        json.ToString(),
                        (request.processParams.reportName.Replace(" ", "_") + "_rawdata.json").MakeValidFileName()
                    );
                    // The zip holds one entry named from reportName with spaces turned into
                    // underscores plus "_rawdata.json". The blob name is "rawjson" followed
                    // directly by "jzip_", the key and the UTC time on a 12-hour clock with AM/PM.
                    // On failure the error is only logged and rawjsonUri stays unset.
                    reportResponse.rawjsonUri = AzureBlob.Upload(compressdata, $"rawjson{("jzip_" + uniqueKey + "_" + now.ToString("yyyy-MM-dd_hh-mm-ss-tt") + ".zip").MakeValidFileName()}", request.processParams.Account);
                }
                catch (Exception e)
                {
                    logger.Error(e, "Can not upload json file");
                }
            }
        }

        /// <summary>
        /// POSTs the raw mScanAPI JSON, indented, to
        /// "?mScanAPIRequestToMARSE/{PartnerID}/{account}" and deserializes the reply. A transport
        /// error is rethrown, and an empty reply gives null.
        /// </summary>
        private static MarseRequest convertmScanAPIRequestToMARSE(mScopeRequest rq)
        {
            if (rq?.mScanAPIRequest == null || rq?.processParams == null)
            {
                return null;
            }
            // Falls back to the configured mScanAPI.Account when the request names no account.
            string account = rq.processParams.Account ?? DefaultConfig.GetConfigValue("mScanAPI.Account");
            Exception ex;

            var report = WebClient.Call(
                mScanAPIURL,
                "?mScanAPIRequestToMARSE/"
                + DefaultConfig.GetConfigValue("mScanAPI.PartnerID")
                + "/" + account,
                "POST",
                rq.mScanAPIRequest.ToString(Formatting.Indented),
                out ex);
            if (ex != null)
            {
                throw ex;
            }
            if (string.IsNullOrEmpty(report))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<MarseRequest>(report);
        }

        /// <summary>
        /// Overwrites request.Request with the conversion result, which may be null, before running
        /// the scan; conversion errors propagate to the caller.
        /// </summary>
        public static mScopeResponse GetData(Guid processId, mScopeRequest request,
            Action<int, int, string> actionProgress, Action<string> actionError)
        {
            request.Request = convertmScanAPIRequestToMARSE(request);
            return Scans.Execute(processId, request, actionProgress, actionError);
        }

        /// <summary>
        /// Fills in names and a URI only; no upload happens here. For a title X the Excel case
        /// gives reportName "X.xlsx" and blob "xlsxzip_{key}_X.xlsx.zip", whose lowercased form is
        /// used in the URI under "excelzip". Any other type leaves only reportType set.
        /// </summary>
        public static mScopeReportResponseItem getmScopeReportResponseItem(mScopeReportRequest request)
        {
            var now = DateTime.UtcNow;
            var uniqueKey = (DateTime.MaxValue - now).ToString().Replace(".", "").Replace(":", "");
            /*
             * Excel file name template {Title}_{Scan Mode}_{ZIP Code}_{Annual Mileage}_{credit score}_{down payment}_{date created}
            */
            var reportName = generateReportFileName(request, now);

            var result = new mScopeReportResponseItem() { reportType = request.reportType };
            switch (request.reportType)
            {
                case mScope.Core.mScopeReportTypeEnum.Excel:
                    string rname = String.Format("{0}{1}", reportName, ".xlsx");
                    string blobname = $"xlsxzip_{uniqueKey}_{rname}.zip";
                    result.reportName = rname.MakeValidFileName();
                    result.blobName = blobname.MakeValidFileName();
                    result.reportUri = Uri.EscapeUriString($"https://{AzureBlob.azureAccount}/{request.mScopeRequest.processParams.Account}/excelzip/{blobname.ToLower().MakeValidFileName()}");
                    break;
                // HTML items get names and a URI under "htmlzip", but buildOneReport composes no
                // upload for them.
                case mScope.Core.mScopeReportTypeEnum.HTML:
                    string hname = String.Format("{0}{1}", reportName, ".html");
                    string hblobname = $"htmlzip_{uniqueKey}_{hname}.zip";
                    result.reportName = hname.MakeValidFileName();
                    result.blobName = hblobname.MakeValidFileName();
                    result.reportUri = Uri.EscapeUriString($"https://{AzureBlob.azureAccount}/{request.mScopeRequest.processParams.Account}/htmlzip/{hblobname.ToLower().MakeValidFileName()}");
                    break;
                default:
                    break;
            }
            logger.Debug($"reportUri = {result.reportUri} type = {request.reportType}");
            return result;
        }

        /// <summary>
        /// Builds "{Title}_{Mode}_{ZIP}_{Mileage}_{CreditScore}_{Cash}_{time}". For example, title
        /// "My Report", lease, ZIP 123, mileage 12000, score 720 and cash 1499.6 give
        /// "My_Report_Lease_00123_12000_720_1500_" plus the call time as yyyy-MM-dd_hh-mm-ss-tt.
        /// </summary>
        private static string generateReportFileName(mScopeReportRequest request, DateTime now)
        {
            /*            
            Report File Name 
            {Title} is defined by company/user in request as reportName
            {zip code} derived from request object.
            {annual mileage} use the thredhold mileage in the scan request
            {credit score} use the request credit score in the scan request
            {down payment}
            */
            int tempAM = 0;
            int tempCS = 0;
            // Any scan mode other than Lease is labelled "Finance".
            var tempSM = request.mScopeRequest.scanMode == MarseConstants.ScanModeEnum.Lease ? request.mScopeRequest.scanMode.ToString() : "Finance";
            tempCS = request.composeParams?.creditScore ?? 0;
            // Mileage comes from composeParams and is 0 unless its scan mode is Lease.
            tempAM = request.composeParams?.scanMode == MarseConstants.ScanModeEnum.Lease ? request.composeParams.annualMileage : 0;
            double tempCash = 0;
            TimeZoneInfo zone;
            // The call timestamp goes to UTC first and then into processParams.Timezone. An
            // unknown or null zone id lands in the catch, and the name keeps the UTC time.
            var callTime = request.callTimeStampLocalTimeZone.ToUniversalTime();
            try
            {
                zone = TimeZoneInfo.FindSystemTimeZoneById(request.processParams.Timezone);
                callTime = TimeZoneInfo.ConvertTimeFromUtc(callTime, zone);
            }
            catch (Exception e)
            {
                zone = TimeZoneInfo.Utc;
                //Assume calltimestamp is UTC
            }

            if (request.mScopeRequest.processParams != null)
            {
                // The cash value is parsed from its text; if parsing fails it stays 0, and it is
                // rounded to a whole number below.
                double.TryParse(request.mScopeRequest.processParams.customerCash.ToString(), out tempCash);
            }
            var roundedCash = Convert.ToInt32(Math.Round(tempCash)).ToString();
            string reportName = $"{request.mScopeRequest.processParams.reportName.Replace(" ", "_")}_{tempSM}_{request.mScopeRequest.ZIP.ToString().PadLeft(5, '0')}_{tempAM}_{tempCS}_{roundedCash}_{callTime.ToString("yyyy-MM-dd_hh-mm-ss-tt")}";
            // When details are turned off, the name is only the title and the call time.
            if (!request.mScopeRequest.processParams.includeReportDetailsInReportName)
            {
                reportName = $"{request.mScopeRequest.processParams.reportName.Replace(" ", "_")}_{callTime.ToString("yyyy-MM-dd_hh-mm-ss-tt")}";
            }
            return reportName;
        }

        /// <summary>
        /// Copies what the composer needs into one report request. Mileage and credit score take
        /// the first element of their request arrays, and mileage is 0 for non-lease scans.
        /// </summary>
        public static mScopeReportRequest GetmScopeReportRequest(Guid processId, mScope.Core.mScopeReportTypeEnum reporttype, mScopeRequest request, mScopeResponse response)
        {
            var reportRequest = new mScopeReportRequest()
            {
                callTimeStampLocalTimeZone = request.Request.callTimeStampLocalTimeZone,
                    composeParams = new mScopeReportParameters()
                {
                    scanMode = request.scanMode,
                    ZIP = request.ZIP,
                    annualMileage = request.scanMode == MarseConstants.ScanModeEnum.Lease ? request.Request.Lease.annualMileage.FirstOrDefault() : 0,
                    creditScore = request.Request?.creditScore.FirstOrDefault() ?? 0,
                    Cash = request.processParams.customerCash,
                    trackLender = request.trackLender?.Lender,
                    trackCaptive = request.trackLender?.includeCaptive ?? false,
                    trackLenderCalcType = null
                },
                processParams = request.processParams,
                Term = response.Term,
                reportType = reporttype,
                processId = processId,
                mScopeRequest = request,
                mScopeData = response
            };

            // The array is only filled when a lease scan returns at least one term with matching
            // items.
            if (request.scanMode == MarseConstants.ScanModeEnum.Lease && response.Term != null && response.Term.Length > 0)
            {
                // Lender calc types come from term items with no tgtAcquisition: distinct
                // programInfo values first, then their distinct calcType values.
                var calcType = response.Term.SelectMany(t => t.Item).Where(t => t.tgtAcquisition == null)?.Select(t => t.programInfo)?.Distinct()?.Select(p => p.calcType)?.Distinct();
                if (calcType != null && calcType.Any())
                {
                    reportRequest.composeParams.trackLenderCalcType = calcType.ToArray();
                }
            }
            return reportRequest;
        }
        /// <summary>
        /// Names are generated first so the composer can use reportName. If the composer returns
        /// null, nothing is uploaded and null is returned.
        /// </summary>
        public static mScopeReportResponseItem buildOneReport(mScopeReportRequest request, mScopeReportResponse response = null, bool runSync = false)
        {
            var result = getmScopeReportResponseItem(request);
            byte[] data = composerGroupedMakeModel.Execute(request, result.reportName);
            if (data == null)
            {
                return null;
            }

            switch (request.reportType)
            {
                case mScope.Core.mScopeReportTypeEnum.Excel:
                    // Compression and upload run on their own task. Unless runSync is set, the
                    // caller gets the item back before the blob exists, and any failure there is
                    // only logged; with runSync a failure is logged and thrown to the caller.
                    var t = new Task(() =>
                    {
                        try
                        {
                            byte[] compressdata = Compressor.ZIP(data, result.reportName);
                            // Drops the uncompressed bytes so only the zip is held while
                            // uploading.
                            data = null;
                            AzureBlob.Upload(compressdata, $"excelzip/{result.blobName}", request.mScopeRequest.processParams.Account);
                            //read db back for consistency
                            var report = getReport(request.processId);
                        } catch (Exception e)
                        {
                            logger.Error(e);
                            // Rethrowing faults the task, so with runSync t.Wait throws an
                            // AggregateException wrapping this error.
                            throw;
                        }
                    });
                    t.Start();
                    if (runSync) t.Wait();
                    break;
                case mScope.Core.mScopeReportTypeEnum.HTML:
                    break;
                default:
                    break;
            }
            logger.Debug($"buildOneReport type={request.reportType} done");
            return result;
        }

        /// <summary>
        /// Needs the raw mScanAPI request and either tracked vehicles or a Vehicle list; otherwise
        /// it returns null without scanning.
        /// </summary>
        public static mScopeResponse processDebugRequest(mScopeRequest rq)
        {
            if (rq.mScanAPIRequest == null)
            {
                return null;
            }
            if (rq.trackVehicle == null || rq.trackVehicle.Length == 0)
            {
                if (rq.Vehicle == null || rq.Vehicle.Count == 0)
                {
                    return null;
                }
            }
            try
            {
                rq.Request = convertmScanAPIRequestToMARSE(rq);
                // With tracked vehicles given, each zero desiredValue, on the tracked vehicle and
                // on every compareTo entry, is replaced by that vehicle's totalMSRP.
                if (rq.trackVehicle != null && rq.trackVehicle.Length > 0)
                {
                    //assume that no upsells (applyLineItems = false)
                    //Update desired value if the desired value was zero.
                    foreach (var t in rq.trackVehicle)
                    {
                        //the scan for base desired value may return 0 since msrp comes in as part of the request
                        //We will use the base MSRP as desired value
                        if (t.desiredValue == 0)
                        {
                            t.desiredValue = t.totalMSRP;
                        }
                        if (t.compareTo != null)
                        {
                            foreach ( var s in t.compareTo)
                            {
                                if (s.desiredValue == 0)
                                {
                                    s.desiredValue = s.totalMSRP;
                                }
                            }
                        }
                    }
                }
                else
                {
                    List<MarseRequestVehicle> vehicles = new List<MarseRequestVehicle>();
                    // Each vehicle is converted on its own by swapping it into the request's
                    // "Vehicle" property, which leaves the last vehicle there afterwards.
                    // Conversions that return null are skipped.
                    foreach (JToken v in rq.Vehicle)
                    {
                        rq.mScanAPIRequest.Remove("Vehicle");
                        rq.mScanAPIRequest.Add("Vehicle", v);
                        var tempMarse = convertmScanAPIRequestToMARSE(rq);
                        if (tempMarse != null)
                        {
                            vehicles.Add(tempMarse.Vehicle);
                        }
                    }

                    // The first converted vehicle becomes the tracked vehicle with itemId 1,
                    // desiredValue equal to its MSRP and Cash one tenth of it, so 35000 gives
                    // 3500. If no vehicle converted, vehicles[0] throws and the catch below
                    // handles it.
                    rq.trackVehicle = new[]
                        {new mScopeRequestVehicle()
                            {
                                itemId = 1,
                                desiredValue = vehicles[0].totalMSRP,
                                Cash = vehicles[0].totalMSRP/10
                            }
                        };
                    rq.trackVehicle[0].Assign(vehicles[0]);
                    vehicles.RemoveAt(0);
                    // The remaining vehicles become comparisons numbered from 1 by their position
                    // in the shortened list, with the same desiredValue and Cash rule.
                    rq.trackVehicle[0].compareTo = vehicles.Select(f => {
                        var rr = new mScopeRequestVehicle()
                        {
                            itemId = vehicles.IndexOf(f) + 1,
                            desiredValue = f.totalMSRP,
                            Cash = f.totalMSRP / 10
                        };
                        rr.Assign(f);
                        return rr;
                    }).ToArray();
                }


                // Runs the scan under a fresh process id without progress or error callbacks.
                return Scans.Execute(Guid.NewGuid(), rq);
            }
            catch (Exception e)
            {
                // Logs the failure with the dealer id and throws a new exception whose message is
                // the error code or the unwound text; the original exception is not attached.
                throw new Exception(e.handleException(rq.processParams.dealerId));
            }
        }

        public static mScopeRunScanResponse runmScopeScan(mScopeRunScanRequest rq)
        {
            if (rq == null)
            {
                return null;
            }
            Exception autoException;
            // POSTs the serialized request to "?mScopeRunScan/{PartnerID}/{Account}" and passes
            // 180 as the extra WebClient.Call argument, which the conversion call leaves at its
            // default.
            string outputreport =
                WebClient.Call(mScanAPIURL,
                    "?mScopeRunScan/"
                    + DefaultConfig.GetConfigValue("mScanAPI.PartnerID")
                    + "/" + rq.processParams.Account, "POST", JsonConvert.SerializeObject(rq), out autoException, 180);

            if (autoException != null)
            {
                throw autoException;
            }
            // An empty reply gives null; otherwise it is deserialized as mScopeRunScanResponse.
            if (string.IsNullOrEmpty(outputreport))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<mScopeRunScanResponse>(outputreport);
        }
    }
}
