/*
 * Result types for an mScope run. A response carries a success flag, an optional market, results
 * grouped by term, and descriptive data per vehicle. Each term lists vehicle results, and each
 * vehicle result can hold its own compareTo results, the chosen program's details, and a
 * target-acquisition result. Nullable members let a value be absent rather than zero.
 */
using MARSE.Core;

namespace mScope.Core
{
    public class mScopeResponse
    {
        public bool Success { get; set; }
        /// <summary>
        /// Nullable, so a response can carry no market at all.
        /// </summary>
        public MarseConstants.LegacyMarketEnum? Market { get; set; }
        public mScopeTermResponse[] Term { get; set; }
        public mScopeVehicleData[] Vehicle { get; set; }
    }
    /// <summary>
    /// Numbered legend values. FreeForAll is 0, so it is the value of an unset Legend property.
    /// </summary>
    public enum mScopeResponseLegend
    {
        FreeForAll=0,
        TrackedIsTheBest=1,
        ComparedIsTheBest=2,
        NoTracked=3
    }
    public class mScopeTermResponse
    {
        public int Term { get; set; }
        public mScopeVehicleResponse[] Item { get; set; }
    }
    /// <summary>
    /// Spread, SpreadPct, acquiredPayment and targetPayment are plain doubles and read 0 when
    /// unset, while every other member is nullable and stays null until assigned.
    /// </summary>
    public class mScopeTargetAcquisitionResult
    {
        public double Spread;
        public double SpreadPct;
        public double? residualPct;
        public double? Rate;
        public double? coveredByResidualPct;
        public double? coveredByRatePct;
        public double acquiredPayment;
        public double targetPayment;
        public double? residualChange;
        public double? rateChange;
        public double? residualRisk;
        public double? yieldChange;
        public double? profitAndLoss;
        public double? rebateChange;
        public double? incentiveChange;
        public double? acquisitionFeeChange;
        public double? incentivePayment;
        public double? rebatePayment;
        public double? acquisitionFeePayment;
        public double? Incentive;
        public double? Rebate;
        public double? acquisitionFee;
    }
    public class mScopeVehicleResponse
    {
        public int itemId { get; set; }
        public int id { get; set; }
        public double? Spread { get; set; }
        public double? SpreadPct { get; set; }
        public double? trackedWeightedPayment { get; set; }
        public double? comparedWeightedPayment { get; set; }
        public double? trackedSpread { get; set; }
        public double? weightedSpread { get; set; }
        public mScopeProgramInfo programInfo { get; set; }
        /// <summary>
        /// Vehicle results nest: each compared vehicle is itself an mScopeVehicleResponse, so the
        /// same shape repeats for compareTo entries.
        /// </summary>
        public mScopeVehicleResponse[] compareTo { get; set; }
        public mScopeTargetAcquisitionResult tgtAcquisition { get; set; }
    }
    public class mScopeVehicleData
    {
        public int id;
        public string msCode;
        public string Year;
        public string Make;
        public string Model;
        public string Description;
        public string modelNumber;
        public double MSRP;
        public string vehicleClass;
        public string vehicleCategory;
    }
    namespace Response
    {

        /// <summary>
        /// Declared in the nested Response namespace, so mScopeProgramInfo names it by its full
        /// path, mScope.Core.Response.mScopeLegend.
        /// </summary>
        public enum mScopeLegend
        {
            /// <summary>
            /// None is no legend; the Unused member keeps its number reserved so Captive and
            /// NonCaptive stay at 1 and 2.
            /// </summary>
            None = 0,
            Captive = 1,
            NonCaptive = 2,
            Unused2 = 3,
        }
    }
    public class mScopeProgramInfo
    {
        /// <summary>
        /// UI is a public field, unlike the properties around it; Json.NET serializes both.
        /// </summary>
        public string UI;
        public string Lender { get; set; }
        public mScope.Core.Response.mScopeLegend Legend { get; set; }
        public double Payment { get; set; }
        public double Rate { get; set; }
        public double Residual { get; set; }
        public double AcqFee { get; set; }
        public double paidReserve { get; set; }
        public double CCRRebate { get; set; }
        public double nonCCRRebate { get; set; }
        public double Incentive { get; set; }
        public string programCode { get; set; }
        public string programDescription { get; set; }
        public MarseConstants.CalcTypeEnum calcType { get; set; }
        public double? PVI { get; set; }
        public int? iL { get; set; }
        public int? iC { get; set; }
        public int? iD { get; set; }
        public int Rank { get; set; }
    }
}
