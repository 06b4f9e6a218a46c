/*
 * Runs an mScope request against the remote mScan batch API by splitting its vehicles into
 * batches, posting the batches in parallel and merging each answer into one mScopeResponse.
 * Execute starts a background watcher that polls the Redis task manager for cancellation of
 * processId and raises a shared BatchStatus flag, which the parallel loop checks after each batch.
 * getBatch serializes one request, posts it and deserializes the reply; composeVehicleData and the
 * locked merge in Execute combine vehicles, market and per-term items, keeping item lists sorted
 * by vehicle. Success tells whether the run ended without a cancel.
 */
using SELRIVEX.Communication.Web;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Converters;
using NLog;
using mScope.Core;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using SELRIVEX.Communication;
using SELRIVEX.Redis;

namespace mScope
{
    public static class Scans
    {
        /// <summary>
        /// One vehicle per batch: with three vehicles, the splitting loop in Execute makes three
        /// single-element batches.
        /// </summary>
        public const int BATCH_SIZE = 1;
        /// <summary>
        /// Shared between the watcher task and the parallel workers; the fields are volatile, so
        /// each thread reads the latest value the other wrote.
        /// </summary>
        public class BatchStatus
        {
            public volatile bool doBreak = false;
            public volatile bool batchComplete = false;
            public volatile int percentComplete = 0;            
        }

        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();
        private static string _mScanAPIURL;
        /// <summary>
        /// Read from configuration on first access and reused afterwards.
        /// </summary>
        private static string mScanAPIURL
        {
            get
            {
                if (_mScanAPIURL == null)
                    _mScanAPIURL = SELRIVEX.Communication.DefaultConfig.GetConfigValue("mScope.mScanAPIUrlREST");
                return _mScanAPIURL;
            }
        }
        private static mScopeResponse getBatch( mScopeRequest request )
        {
            Exception ex = null;
            logger.Info("getBatch " + mScanAPIURL);
            string resp = null;
            // The path is the partner ID from configuration followed by the request's account; it
            // is appended to the base URL as a suffix that starts with "?".
            string subUrl = "?mscopebatch/" + SELRIVEX.Communication.DefaultConfig.GetConfigValue("mScanAPI.PartnerID") + "/" + request.processParams.Account;
             // A throw from the call is logged and rethrown here; an error reported through the
             // out parameter is rethrown below.
             try
            {
                resp = SELRIVEX.Communication.Web.WebClient.Call(mScanAPIURL, subUrl, "POST", Newtonsoft.Json.JsonConvert.SerializeObject(request), out ex);
            }
             catch ( Exception e )
            {
                LogRequest( mScanAPIURL + subUrl, Newtonsoft.Json.JsonConvert.SerializeObject(request), (ex != null ? ex.Message : null) + " - " + e.Message);
                throw;
            }


            if (ex != null)
                throw ex;
            // An empty reply is logged and yields null, which Execute skips without counting
            // progress or merging anything.
            if ( string.IsNullOrEmpty(resp) ) 
            {
                LogRequest( mScanAPIURL + subUrl, Newtonsoft.Json.JsonConvert.SerializeObject(request), "No response");
                return null;
            }
            var result = Newtonsoft.Json.JsonConvert.DeserializeObject<mScopeResponse>(resp);
            return result;

        }

        /// <summary>
        /// Writes the request at Trace and the URL and error at Debug; request and error are
        /// JSON-encoded again, so they appear quoted and escaped. A null error skips the error
        /// line.
        /// </summary>
        public static void LogRequest(string url, string request, string error)
        {
            logger.Trace("mscopebatch mScopeRequest: " + Newtonsoft.Json.JsonConvert.SerializeObject(request));
            logger.Debug("---------------mscopebatch not behaving ------------------ ");
            logger.Debug("---------------mscopebatch url : " + url + " ------------------ ");
            if (error != null) logger.Debug("---------------mscopebatch error : " + Newtonsoft.Json.JsonConvert.SerializeObject(error) + " ------------------ ");
        }

        public static mScopeResponse Execute( Guid processId, mScopeRequest rq, Action<int, int, string> actionProgress = null, Action<string> actionError = null)
        {
            // Half the logical processors, at least one: 8 processors give 4 parallel batches, and
            // 1 gives max(1, 0) = 1.
            int cores = Math.Max(1, Environment.ProcessorCount / 2);
       
            var result = new mScopeResponse();
            var bs = new BatchStatus();
           
            // Polls every 5 seconds for at most 360 rounds, about 30 minutes, after which a cancel
            // is no longer noticed; it stops sooner once the batches complete or a cancel is seen.
            var breakTask = Task.Factory.StartNew( () => {
                var count = 360;

                while( !bs.batchComplete && !bs.doBreak && count-- > 0 )
                {
                    var t = SELRIVEX.Redis.DLMTaskManager.getTask(processId);
                    // A canceled task state sets doBreak, which the parallel loop reads after each
                    // batch.
                    if( t != null && t.state == SELRIVEX.Redis.taskProcess.taskState.canceled  )
                    {
                        bs.doBreak = true;
                    }
                    Thread.Sleep(5000);
                }
    
            },TaskCreationOptions.LongRunning );

            var vehicles = rq.trackVehicle.ToList();
            var totaliterations = vehicles.Count;
            var currentiteration = 0;
            var batches = new List<mScopeRequestVehicle[]>();


            // Cuts the copied vehicle list into arrays of BATCH_SIZE from the front until it is
            // empty; working on the copy leaves rq.trackVehicle untouched.
            while ( vehicles.Count > 0 )
            {
                int ct = vehicles.Count() > BATCH_SIZE ? BATCH_SIZE : vehicles.Count();
                var batch = new mScopeRequestVehicle[ct];

                for (var i = 0; i < ct; i++)
                    batch[i] = vehicles[i];
                batches.Add(batch);
                vehicles.RemoveRange(0, ct);
            }

            try
            {
                Parallel.ForEach(batches, new ParallelOptions() { MaxDegreeOfParallelism = cores }, (_batcharray, batchstate, batchindex) =>
                {
                    // Each batch sets trackVehicle on the object deepCopy returns, not on rq,
                    // which every worker reads.
                    var reqBatch = mScopeRequestDeepCopy.deepCopy(rq);
                    reqBatch.trackVehicle = _batcharray;
                    var batch = getBatch(reqBatch);
                    if (batch == null)
                        return;
                    // Atomic because workers run at once. Progress is reported against twice the
                    // vehicle count, so this stage reaches at most half: 3 vehicles end at 3 of 6.
                    var cur = Interlocked.Add(ref currentiteration, _batcharray.Length);
                    actionProgress?.Invoke( cur, totaliterations*2, "Progress (Calculating)" );

                    // Vehicles are merged before the locked block because the sort keys below look
                    // up year, make, model and description in result.Vehicle.
                    composeVehicleData( result, batch );
                    lock (result)
                    {
                        // The first non-null market received wins; later ones are ignored.
                        if (batch.Market != null)
                        {
                            if ( result.Market == null )
                                result.Market = batch.Market;
                        }
                        if (batch.Term != null)
                        {
                            List<mScopeTermResponse> terms = result.Term?.ToList() ?? new List<mScopeTermResponse>();
                            foreach (var batchTerm in batch.Term)
                            {
                                // Terms are matched by their Term value, so two batches that
                                // return the same term share one entry.
                                var term = terms.FirstOrDefault(f => f.Term == batchTerm.Term);
                                if (term == null)
                                {
                                    term = new mScopeTermResponse() { Term = batchTerm.Term };
                                    terms.Add(term);
                                }

                                if (batchTerm.Item != null)
                                {
                                    List<mScopeVehicleResponse> items = term.Item?.ToList() ?? new List<mScopeVehicleResponse>();
                                    foreach (var item in batchTerm.Item)
                                    {
                                        // Each incoming item's compareTo list is sorted with the
                                        // same keys as the item list below.
                                        if ( item.compareTo != null)
                                        {
                                            // Year descending, where a missing vehicle or an
                                            // unparseable year counts as 0 and so sorts after real
                                            // years; ties fall to make, model and description
                                            // ascending, with missing values treated as empty
                                            // strings.
                                            item.compareTo = item.compareTo.OrderByDescending(f => {
                                                var v = result.Vehicle.FirstOrDefault(t => t.id == f.id);
                                                if (v == null)
                                                    return 0;
                                                int year = 0;
                                                if (!int.TryParse(v.Year, out year))
                                                    return 0;

                                                return year;
                                            }
                                            ).ThenBy(f => result.Vehicle.FirstOrDefault(t => t.id == f.id)?.Make ?? "")
                                            .ThenBy(f => result.Vehicle.FirstOrDefault(t => t.id == f.id)?.Model ?? "")
                                            .ThenBy(f => result.Vehicle.FirstOrDefault(t => t.id == f.id)?.Description ?? "")
                                            .ToArray();

                                        }
                                    }
                                    // New items are appended and the whole term list is re-sorted,
                                    // so the order follows the vehicle keys rather than batch
                                    // arrival, except among ties.
                                    items.AddRange(batchTerm.Item);
                                    items = items.OrderByDescending( f => {
                                                    var v = result.Vehicle.FirstOrDefault(t => t.id == f.id);
                                                    if (v == null)
                                                        return 0;
                                                    int year = 0;
                                                    if (!int.TryParse(v.Year, out year))
                                                        return 0;

                                                    return year;
                                                }
                                                ).ThenBy(f => result.Vehicle.FirstOrDefault(t => t.id == f.id)?.Make ?? "")
                                                .ThenBy(f => result.Vehicle.FirstOrDefault(t => t.id == f.id)?.Model ?? "")
                                                .ThenBy(f => result.Vehicle.FirstOrDefault(t => t.id == f.id)?.Description ?? "")
                                                .ToList<mScopeVehicleResponse>();
                                    
                                    term.Item= items.ToArray();
                                }
                            }
                            result.Term = terms.ToArray();
                        }
                    
                    }
                
                    // Stop lets batches already started finish but stops new ones from starting.
                    if (bs.doBreak)
                        batchstate.Stop();
                }
                );
            }
            finally
            {
                // Ends the watcher loop on its next check, also when a batch throws.
                bs.batchComplete = true;
            }
            // False when a cancel was seen; whatever was merged up to then is still returned.
            result.Success = !bs.doBreak;

            return result;
        }

        /// <summary>
        /// Merges batch vehicles into result.Vehicle by id, keeping the vehicle already in result
        /// when an id repeats, then clears batch.Vehicle.
        /// </summary>
        private static void composeVehicleData(mScopeResponse result, mScopeResponse batch)
        {
            if (batch.Vehicle == null) return;
            lock (result)
            {
                // Rebuilt from the current array on every call; the ids in that array are unique
                // because it is only ever set from this dictionary's values.
                var vehicleDictionary = result.Vehicle != null ? new Dictionary<int, mScopeVehicleData>(result.Vehicle.ToDictionary(f => f.id, f => f)) : new Dictionary<int, mScopeVehicleData>();

                foreach (var v in batch.Vehicle)
                    if (!vehicleDictionary.ContainsKey(v.id))
                        vehicleDictionary.Add(v.id, v);
                batch.Vehicle = null;
                result.Vehicle = vehicleDictionary.Values.ToArray();
            }
        }

    }
}
