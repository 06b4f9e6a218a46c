/*
 * Plain data types that carry the settings for an mScope run: general process parameters,
 * conditional rebates, and a target-acquisition request with lower and higher payment criteria and
 * rounding options. Fields are public and hold no logic beyond the criteria's in-roll checks. The
 * deep-copy extensions copy these types member by member.
 */
using MARSE.Core;
using Newtonsoft.Json;

namespace mScope.Core
{
    public class mScopeConditionalRebate
    {
        public int categoryId;
        public string Name;
    }
    public class mScopeTargetAcquisionCriteria
    {
        public double moneyFactor;
        public double interestRate;
        public double residualPct;
        public double Rebate;
        public double Incentive;
        public double AcquisitionFee;
        public double rvPercentInRoll;
        public double ratePercentInRoll;
        public double rebatePercentInRoll;
        public double incentivePercentInRoll;
        public double acquisitionFeePercentInRoll;
        /// <summary>
        /// Each in-roll check is true only for a strictly positive percentage, so 0 and any
        /// negative value both count as not in the roll; for example, rvPercentInRoll 0.5 gives
        /// true and 0 gives false.
        /// </summary>
        public bool rvInRoll()
        {
            return rvPercentInRoll > 0;
        }
        public bool rateInRoll()
        {
            return ratePercentInRoll > 0;
        }
        public bool rebateInRoll()
        {
            return rebatePercentInRoll > 0;
        }
        public bool incentiveInRoll()
        {
            return incentivePercentInRoll > 0;
        }
        public bool acquisitionFeeInRoll()
        {
            return acquisitionFeePercentInRoll > 0;
        }
    }
    public class mScopeTargetAcquisionRoundTo
    {
        public bool Residual;
        public int Incentive;
        public int Rebate;
        public int acquisitionFee;
    }
    public class mScopeTargetAcquisionRequest
    {
        public mScopeDollarPercentEnum spreadType;
        public double spreadValue;
        public bool spreadFromComparedWeightedPayment;
        /// <summary>
        /// Either criteria object may be null, and the deep copy keeps null as null.
        /// </summary>
        public mScopeTargetAcquisionCriteria lowerPayment;
        public mScopeTargetAcquisionCriteria higherPayment;
        public int decimalPlaces;
        public bool keepRatios;
        public mScopeTargetAcquisionMethodEnum Method;
        public mScopeTargetAcquisionRoundTo roundTo;
    }
    public class mScopeParameters
    {
        public int dealerId;
        public int templateId;
        public int vehicleSetId;
        public string vehicleSetName;
        public string Account;
        public string reportName;
        /// <summary>
        /// Nullable, so a run can have no competitive vehicle set id, unlike vehicleSetId, which
        /// defaults to 0.
        /// </summary>
        public int? competitiveVehicleSetId;
        public string competitiveVehicleSetName;
        public mScopeConditionalRebate[] conditionalRebate;
        public bool rollCCRRebate;
        public double customerCash;
        public mScopeDollarPercentEnum customerCashType;
        public bool includeReportDetailsInReportName;
        public mScopeSortTypeEnum sortBy;
        public mScopePriceBaseTypeEnum priceBase;
        public mScopeDollarPercentEnum desiredAdjustmentType;
        public double desiredAdjustment;
        public string User;
        public string Timezone;
        public mScopeTargetAcquisionRequest tgtAcquisition;
        public bool generateJSON;

    }
}
