/*
 * Results for one vehicle, nested as annual mileage, then credit score, then cash, then term. Each
 * term entry holds a legend, spreads, the tracked and compared lender tuples, a target-acquisition
 * result, and a spread from the best. The lender tuple repeats the program fields of
 * mScopeProgramInfo, adds bulletin code and number, and drops Legend and calcType.
 */
namespace mScope.Core
{
    public class mScopeSingleVehicleResponse
    {
        public int itemId { get; set; }
        public mScopeAnnualMileage[] Mileage { get; set; }
    }
    public class mScopeLenderTuple
    {
        //Lender+ Payment
        public string UI;
        public string Lender { get; set; }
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
        public string bulletinCode { get; set; }
        public string bulletinNumber { get; set; }
        public double? PVI { get; set; }
        public int? iL { get; set; }
        public int? iC { get; set; }
        public int? iD { get; set; }
        public int Rank { get; set; }
    }
    public class mScopeAnnualMileage
    {
        public int Mileage { get; set; }
        public mScopeCreditScore[] creditScore { get; set; }
    }
    public class mScopeCreditScore
    {
        public int Score { get; set; }
        public mScopeCash[] Cash { get; set; }
    }
    public class mScopeCash
    {
        public double Cash { get; set; }
        public mScopeTerm[] Term { get; set; }
    }
    public class mScopeTerm
    {
        public int Term { get; set; }
        /// <summary>
        /// Defaults to FreeForAll, the 0 value, when never set.
        /// </summary>
        public mScopeResponseLegend Legend { get; set; }
        /// <summary>
        /// Spread, SpreadPct and SpreadFromBest are nullable, so they can be absent instead of
        /// reading 0.
        /// </summary>
        public double? Spread { get; set; }
        public double? SpreadPct { get; set; }
        public mScopeLenderTuple Track { get; set; }
        public mScopeLenderTuple Compare { get; set; }
        public mScopeTargetAcquisitionResult tgtAcquisition { get; set; }
        public double? SpreadFromBest { get; set; }
    }
}
