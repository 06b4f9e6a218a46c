/*
 * Turns a report request into flat report rows, filters and sorts them, and formats request
 * settings as display strings for report headers. GetData joins each term's vehicle results with
 * their vehicle records, and the filter methods and the ReportData overload of GetSort then work
 * on those rows. The other GetSort overload orders raw vehicle responses.
 * GetTemplateScanParameters reads a saved template's scan settings from the Dealership database,
 * and the remaining helpers each render one process-parameter field as text or a number.
 */
using mScope.Core.Response;
using mScope.Core;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace mScope.Process.Reports
{
    public static class ReportDataHelper
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        public static string GetPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Flattens the per-term result lists into one row per (result, term) pair, so a result
        /// listed under several terms yields several rows; for example, term 36 holding A and B and
        /// term 48 holding A give (A,36), (B,36), (A,48).
        /// </summary>
        public static List<ReportData> GetData(mScopeReportRequest request)
        {
            var cartesian = new List<Tuple<mScopeVehicleResponse, int>>();
            foreach (var term in request.mScopeData.Term)
            {
                cartesian.AddRange(term.Item.Select(t => new Tuple<mScopeVehicleResponse, int>(t, term.Term)).ToList());
            }

            // The Vehicle lookup matches on id and is null when no vehicle shares it; because the
            // parallel query is not ordered, row order need not follow input order.
            var data = cartesian.AsParallel().Select(t => new ReportData()
            {
                Item = t.Item1,
                Term = t.Item2,
                Vehicle = request.mScopeData.Vehicle.FirstOrDefault(x => x.id == t.Item1.id)
            }).ToList();

            return data;
        }


        /// <summary>
        /// Rows without a vehicle are dropped before the exact make/model comparison, and a null
        /// input list yields an empty list.
        /// </summary>
        public static List<ReportData> GetDataByModelAndMaker(List<ReportData> data, string model, string maker)
        {
            return data?.Where(v => v.Vehicle != null)?.Where(t => t.Vehicle.Model == model && t.Vehicle.Make == maker)?.ToList() ?? new List<ReportData>();
        }


        public static List<ReportData> GetDataByTerm(List<ReportData> data, int term)
        {
            return data?.Where(t => t.Term == term)?.ToList() ?? new List<ReportData>();
        }

        /// <summary>
        /// Returns a reordered copy of data. BestPayment sorts ascending by Spread, or by
        /// weightedSpread when the report is weighted, with null keys first. LowestPayment picks
        /// Payment or comparedWeightedPayment the same way but counts null as 0. HighestPVI puts
        /// the largest PVI first, with null counted as 0.
        /// </summary>
        public static List<mScopeVehicleResponse> GetSort(List<mScopeVehicleResponse> data, mScopeSortTypeEnum sortResultsBy, bool isReportWeighted, mScopeVehicleData[] vehicleData)
        {
            var ret = data.ToList();
            logger.Debug("Sorting data. Sorting by " + Enum.GetName(typeof(mScopeSortTypeEnum), sortResultsBy));
            foreach (var vehicle in ret)
            {
                switch (sortResultsBy)
                {
                    case mScopeSortTypeEnum.BestPayment: ret = ret?.OrderBy(t => (!isReportWeighted ? t?.Spread : t?.weightedSpread) )?.ToList() ?? new List<mScopeVehicleResponse>(); break;
                    case mScopeSortTypeEnum.HighestPVI: ret = ret?.OrderByDescending(t => t?.programInfo?.PVI ?? 0)?.ToList(); break;
                    case mScopeSortTypeEnum.LowestPayment: ret = ret?.OrderBy(t =>(!isReportWeighted ? t?.programInfo?.Payment : t?.comparedWeightedPayment) ?? 0)?.ToList(); break;
                    // Orders descending by MSRP, looked up by id in vehicleData. Results with no
                    // matching vehicle get a null key and come last.
                    case mScopeSortTypeEnum.HighestMSRP: ret = ret?.OrderByDescending(t => vehicleData?.FirstOrDefault(x => x.id == t?.id)?.MSRP)?.ToList(); break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Same ordering rules as the vehicle-response overload, except that BestPayment always
        /// uses weightedSpread and LowestPayment always uses Payment, with no weighted switch.
        /// </summary>
        public static List<ReportData> GetSort(List<ReportData> data, mScopeSortTypeEnum sortResultsBy)
        {
            var ret = data.ToList();
            logger.Debug("Sorting data. Sorting by " + Enum.GetName(typeof(mScopeSortTypeEnum), sortResultsBy));
            foreach (var vehicle in ret)
            {
                switch (sortResultsBy)
                {
                    case mScopeSortTypeEnum.BestPayment: ret = ret?.OrderBy(t => t?.weightedSpread)?.ToList() ?? new List<ReportData>(); break;
                    case mScopeSortTypeEnum.HighestPVI: ret = ret?.OrderByDescending(t => t?.programInfo?.PVI ?? 0)?.ToList(); break;
                    case mScopeSortTypeEnum.LowestPayment: ret = ret?.OrderBy(t => t?.programInfo?.Payment ?? 0)?.ToList(); break;
                    // As in the vehicle-response overload, this orders descending, and rows with a
                    // null vehicle go last.
                    case mScopeSortTypeEnum.HighestMSRP: ret = ret?.OrderByDescending(t => t?.Vehicle?.MSRP)?.ToList(); break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Loads the template matching templateId and the request's dealer, skipping rows with
        /// DELETED_TS set, and returns its parsed SCAN_PARAMETERS. Returns null when no row
        /// matches; each row the callback sees overwrites jData.
        /// </summary>
        public static JObject GetTemplateScanParameters(mScopeReportRequest request)
        {
            JObject jData = null;

            var sqlClient = (SELRIVEX.SQL.SQLClient)@" select  t.[TEMPLATE_ID], t.[SCAN_PARAMETERS], t.[TITLE], t.[DEALERSHIP_ID], 
                                                t.[VEHICLE_SET_ID]
                                        from    [MSCOPE_TEMPLATE] t 
                                        where   t.TEMPLATE_ID = @id and t.DELETED_TS is null and T.DEALERSHIP_ID= @dealershipid";
            sqlClient.ConnectionString = SELRIVEX.SQL.SQLClient.GetConnectionString("Dealership");

            sqlClient.Parameters.Add("@id", request.mScopeRequest.processParams.templateId);
            sqlClient.Parameters.Add("@dealershipid", request.mScopeRequest.processParams.dealerId);

            sqlClient.Execute((rowidx, j) =>
            {
                jData = JObject.Parse(j.Value<string>("SCAN_PARAMETERS"));

                // When UseReportDefaultColumns is absent, it is set to false and
                // ReportSelectedColumns to an empty array; a template that already has the flag is
                // left as stored.
                if (!jData.ContainsKey("UseReportDefaultColumns"))
                {
                    jData["UseReportDefaultColumns"] = new JValue(false);
                    jData["ReportSelectedColumns"] = new JArray();
                }
            });

            return jData;
        }

        /// <summary>
        /// Builds the price line from priceBase, the adjustment's sign and its absolute value; for
        /// example MSRP with -500 in dollars gives "Selling Price = MSRP - $500.00", Invoice with
        /// 2.5 percent gives "Selling Price = Invoice + 2.50% of Invoice", and zero shows as +.
        /// </summary>
        public static string GetScanType(mScopeReportRequest request)
        {
            var display = new StringBuilder();
            Func<double, string> sign = (d) => d < 0 ? "-" : "+";
            Func<string> getadjustment = () => (request.mScopeRequest.processParams.desiredAdjustmentType == mScopeDollarPercentEnum.Dollars ? "$" : "") + Math.Abs(request.mScopeRequest.processParams.desiredAdjustment).ToString("0.00") + (request.mScopeRequest.processParams.desiredAdjustmentType == mScopeDollarPercentEnum.Percent ? "% of Invoice" : "");
            Func<string> getscantype = () => "Selling Price = " + (request.mScopeRequest.processParams.priceBase == mScopePriceBaseTypeEnum.MSRP ? "MSRP" : "Invoice") + " " + sign(request.mScopeRequest.processParams.desiredAdjustment) + " " + getadjustment();
            display.Append(getscantype());
            return display.ToString();
        }

        /// <summary>
        /// Only a positive value gets an explicit +, a negative keeps the minus that N2 adds, and
        /// zero gets no sign; for example, dollars 25 gives "$+25.00" and percent -3 gives
        /// "-3.00%".
        /// </summary>
        public static string GetTASpreadValue(mScopeReportRequest request)
        {
            string tg = null;
            string sign = "";
            if (request.mScopeRequest.processParams.tgtAcquisition.spreadValue > 0)
            {
                sign = "+";
            }
            if (request.mScopeRequest.processParams.tgtAcquisition.spreadType == mScopeDollarPercentEnum.Dollars)
            {
                tg = "$" + sign + request.mScopeRequest.processParams.tgtAcquisition.spreadValue.ToString("N2");
            }
            else
            {
                tg = sign + request.mScopeRequest.processParams.tgtAcquisition.spreadValue.ToString("N2") + "%";
            }
            return tg;
        }

        public static string GetTASpreadFromComparedWeightedPayment(mScopeReportRequest request)
        {
            string tg = "Off";
            if (request.mScopeRequest.processParams.tgtAcquisition.spreadFromComparedWeightedPayment)
            {
                tg = "On";
            }
            return tg;
        }

        public static string GetTAProration(mScopeReportRequest request)
        {
            if (request.mScopeRequest.processParams.tgtAcquisition.Method != mScopeTargetAcquisionMethodEnum.Payment)
            {
                return "Gain/Loss Difference";
            }
            return "Payment Difference";
        }

        public static string GetTAMaintainRatiosAtLimits(mScopeReportRequest request)
        {
            string tg = "Off";
            if (request.mScopeRequest.processParams.tgtAcquisition.keepRatios)
            {
                tg = "On";
            }
            return tg;
        }

        public static string GetTAResidualRoundingRule(mScopeReportRequest request)
        {
            string tg = "Off";
            if (request.mScopeRequest.processParams.tgtAcquisition.roundTo?.Residual ?? false)
            {
                tg = "To Nearest Integer";
            }
            return tg;
        }

        /// <summary>
        /// A missing roundTo makes the comparison null &gt; 0, which is false, so the rule reads
        /// Off; otherwise 5 gives "To Nearest $5.00".
        /// </summary>
        public static string GetTARebateRoundingRule(mScopeReportRequest request)
        {
            string tg = "Off";
            if (request.mScopeRequest.processParams.tgtAcquisition.roundTo?.Rebate > 0)
            {
                tg = "To Nearest $" + request.mScopeRequest.processParams.tgtAcquisition.roundTo?.Rebate.ToString("N2");
            }
            return tg;
        }

        public static string GetTAIncentiveRoundingRule(mScopeReportRequest request)
        {
            string tg = "Off";
            if (request.mScopeRequest.processParams.tgtAcquisition.roundTo?.Incentive > 0)
            {
                tg = "To Nearest $" + request.mScopeRequest.processParams.tgtAcquisition.roundTo?.Incentive.ToString("N2");
            }
            return tg;
        }

        public static string GetTAAquisitionFeeRoundingRule(mScopeReportRequest request)
        {
            string tg = "Off";
            if (request.mScopeRequest.processParams.tgtAcquisition.roundTo?.acquisitionFee > 0)
            {
                tg = "To Nearest $" + request.mScopeRequest.processParams.tgtAcquisition.roundTo?.acquisitionFee.ToString("N2");
            }
            return tg;
        }

        /// <summary>
        /// A dollar spread is returned as is, whatever the payment; a percent spread is that share
        /// of the payment, e.g. 2 percent of 400 gives 8. A missing payment gives 0.
        /// </summary>
        public static double GetTAPayment(mScopeReportRequest request,double? payment)
        {
            if (!payment.HasValue)
            {
                return 0;
            }

            double ret;
            if (request.mScopeRequest.processParams.tgtAcquisition.spreadType == mScopeDollarPercentEnum.Dollars)
            {
                ret = request.mScopeRequest.processParams.tgtAcquisition.spreadValue;
            }
            else
            {
                ret = payment.Value/ 100 * request.mScopeRequest.processParams.tgtAcquisition.spreadValue;
            }
            return ret;
        }

        /// <summary>
        /// Measures how far tAPayment lies from the payment minus its target spread, less an
        /// allowance of 1.5 percent of the payment; payment 400, dollar spread 10 and tAPayment 380
        /// give |400 - 10 - 380| - 6 = 4, and a negative result means the gap is within the
        /// allowance.
        /// </summary>
        public static double GetTAPaymentDelta(mScopeReportRequest request, double? payment, double? tAPayment)
        {
            if(!payment.HasValue)
            {
                return 0;
            }
            if (!tAPayment.HasValue)
            {
                return 0;
            }
            var tgtval = GetTAPayment(request, payment);
            return Math.Abs(payment.Value - tgtval - tAPayment.Value) - payment.Value/100 * 1.5;
        }

        /// <summary>
        /// A percent is rounded to a whole number by the "#" format, e.g. 2.6 gives "3% of MSRP",
        /// and a percent of 0 prints no digits.
        /// </summary>
        public static string GetCustomerCashType(mScopeReportRequest request)
        {
            string tg = null;
            if (request.mScopeRequest.processParams.customerCashType == mScopeDollarPercentEnum.Dollars)
            {
                tg = "$" + request.mScopeRequest.processParams.customerCash.ToString("N2");
            }
            else
            {
                tg = request.mScopeRequest.processParams.customerCash.ToString("#") + "% of MSRP";
            }
            return tg;
        }

        /// <summary>
        /// Rounds to _digits places and then formats with N, so the text has the current culture's
        /// group separators and exactly _digits decimals, e.g. 1234.567 gives 1,234.57 under an
        /// English culture.
        /// </summary>
        public static string dbltostr(this double _d, int _digits = 2)
        {
            return Math.Round(_d, _digits).ToString(string.Format("N{0}", _digits));
        }

        public static string decimaltostr(this decimal _d, int _digits = 2)
        {
            return Math.Round(_d, _digits).ToString(string.Format("N{0}", _digits));
        }
    }

}
