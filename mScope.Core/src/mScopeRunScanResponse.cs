/*
 * Scan results grouped by term, with each term listing its ranked programs and their payment,
 * rate, residual, rebate and fee values.
 */
using MARSE.Core;
using Newtonsoft.Json;

namespace mScope.Core
{
    public class mScopeRunScanResponse
    {
        public mScopeScanTerm[] Term;

    }
    public class mScopeScanTerm
    {
        public int Term;
        public mScopeScanProgram[] Program;
    }
    public class mScopeScanProgram
    {
        public int id;
        public int Rank;
        public string Code;
        public string residualName;
        public string lenderName;
        public double AcquisitionFee;
        public double CCRRebate;
        public double Rebate;
        public double Incentive;
        public double RebateIncentive;
        public double paidReserve;
        public double Payment;
        public double Spread;
        public double originalResidualPct;
        public double residualPct;
        public double Rate;
        public mScopeScanTargetAcquisitionTypeEnum? taType;
        public double PVI;
        public string UI;
        /// <summary>
        /// Marked JsonIgnore, so context and deal stay available in memory but are left out when
        /// the result is serialized with Json.NET.
        /// </summary>
        [JsonIgnore]
        public ScanContext context;
        [JsonIgnore]
        public Deal deal;
    }
}
