/*
 * Extension methods for deal and request objects. One computes a capped residual percentage from a
 * deal. The rest build deep copies of an mScope request and its nested target-acquisition
 * settings. The request copy calls the target-acquisition copy, which calls the criteria copy for
 * its lower and higher payment bounds, so editing a copy's nested objects and arrays doesn't reach
 * the source. Each copy method returns null for a null source and carries over only the members it
 * lists, so a new field on any of these types needs a matching line here or it stays at its
 * default in the copy.
 */
using MARSE.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace mScope.Core
{
    public static class mScopeDealExtension
    {
        /// <summary>
        /// Returns a residual percentage raised by maxAdjustmentPct. When OriginalResidual is below
        /// 100, it starts from BaseResidual plus the mileage adjustment, so 56 + 2 + 3 gives 61.
        /// Otherwise it recomputes the percentage from Residual and AdjustedMSRP, so 30000 / 50000
        /// * 100 + 3 gives 63.
        /// </summary>
        public static double getMaxCappedResidual(this Deal deal,double maxAdjustmentPct)
        {
            
            if (deal.OriginalResidual< 100.0)
                return ((deal.BaseResidual + deal.ResidualMileageAdjustmentPct) + maxAdjustmentPct);
            // A zero AdjustedMSRP returns 0 without adding maxAdjustmentPct, instead of dividing
            // by zero, which for doubles yields infinity or NaN rather than throwing.
            return deal.AdjustedMSRP==0.0?0.0: ((deal.Residual / deal.AdjustedMSRP) *100.0 + maxAdjustmentPct);
        }
    }

    public static class mScopeRequestDeepCopy
    {

        /// <summary>
        /// Builds a new request tree. Lender name arrays get new arrays holding the same strings,
        /// conditional rebates get new objects, and Request and tgtAcquisition go through their own
        /// deepCopy extensions. mScanAPIRequest and Vehicle are not assigned, and Timezone and
        /// includeReportDetailsInReportName are not carried into the new parameters, so these keep
        /// their defaults in the copy.
        /// </summary>
        public static mScopeRequest deepCopy(this mScopeRequest src)
        {
            if (src == null)
                return null;
            return new mScopeRequest()
            {
                ZIP = src.ZIP,
                trackVehicle = src.trackVehicle?.Select(f =>
                {
                    // The base vehicle fields are copied by the shared helper; the three
                    // mScope-specific fields are copied below, for the compareTo vehicles too.
                    var v = new mScopeRequestVehicle();
                    MarseRequestVehicleDeepCopy.deepCopy(f, v);
                    v.itemId = f.itemId;
                    v.Cash = f.Cash;
                    v.desiredValue = f.desiredValue;
                    // Only one level of compareTo is copied: each compared vehicle is rebuilt, but
                    // its own compareTo list is not assigned and stays at its default.
                    v.compareTo = f.compareTo?.Select(c =>
                    {
                        var cv = new mScopeRequestVehicle();
                        MarseRequestVehicleDeepCopy.deepCopy(c, cv);
                        cv.itemId = c.itemId;
                        cv.Cash = c.Cash;
                        cv.desiredValue = c.desiredValue;
                        return cv;
                    }).ToArray();
                    return v;
                }).ToArray(),
                trackLender = src.trackLender == null ? null : new mScopeLender()
                {
                    Lender = src.trackLender.Lender == null ? null : new List<String>(src.trackLender.Lender).ToArray(),
                    includeCaptive = src.trackLender.includeCaptive
                },
                compareLender = src.compareLender == null ? null : new mScopeLender()
                {
                    Lender = src.compareLender.Lender == null ? null : new List<String>(src.compareLender.Lender).ToArray(),
                    includeCaptive = src.compareLender.includeCaptive
                },
                Request = src.Request.deepCopy(),
                scanMode = src.scanMode,
                processParams = src.processParams == null ? null : new mScopeParameters()
                {
                    Account = src.processParams.Account,
                    conditionalRebate = src.processParams.conditionalRebate?.Select(f => new mScopeConditionalRebate()
                    {
                        categoryId = f.categoryId,
                        Name = f.Name,
                    }).ToArray(),
                    customerCash = src.processParams.customerCash,
                    customerCashType = src.processParams.customerCashType,
                    dealerId = src.processParams.dealerId,
                    desiredAdjustment = src.processParams.desiredAdjustment,
                    desiredAdjustmentType = src.processParams.desiredAdjustmentType,
                    generateJSON = src.processParams.generateJSON,
                    priceBase = src.processParams.priceBase,
                    sortBy = src.processParams.sortBy,
                    reportName=src.processParams.reportName,
                    User = src.processParams.User,
                    tgtAcquisition = src.processParams.tgtAcquisition.deepCopy(),
                    templateId = src.processParams.templateId,
                    vehicleSetId = src.processParams.vehicleSetId,
                    vehicleSetName = src.processParams.vehicleSetName,
                    competitiveVehicleSetName = src.processParams.competitiveVehicleSetName,
                    competitiveVehicleSetId = src.processParams.competitiveVehicleSetId,
                    rollCCRRebate = src.processParams.rollCCRRebate

                }
            };
        }
      
        

    }
    public static class mScopeTargetAcquisitionDeepCopy
    {

        /// <summary>
        /// Copies every member. The two payment criteria go through the criteria deepCopy, so each
        /// comes back null when its source is null, and roundTo is rebuilt field by field.
        /// </summary>
        public static mScopeTargetAcquisionRequest deepCopy(this mScopeTargetAcquisionRequest src)
        {
            if (src == null)
                return null;
            return new mScopeTargetAcquisionRequest()
            {
                decimalPlaces = src.decimalPlaces,
                spreadType = src.spreadType,
                spreadValue = src.spreadValue,
                lowerPayment = src.lowerPayment.deepCopy(),
                higherPayment = src.higherPayment.deepCopy(),
                spreadFromComparedWeightedPayment = src.spreadFromComparedWeightedPayment,
                keepRatios = src.keepRatios,
                Method = src.Method,
                roundTo = src.roundTo == null ? null : new mScopeTargetAcquisionRoundTo()
                {
                    Incentive = src.roundTo.Incentive,
                    Rebate = src.roundTo.Rebate,
                    acquisitionFee = src.roundTo.acquisitionFee,
                    Residual = src.roundTo.Residual
                }
            };
        }
    }
    public static class mScopeTargetAcquisionCriteriaDeepCopy
    {

        /// <summary>
        /// All eleven fields are plain doubles, so this memberwise copy is a full copy.
        /// </summary>
        public static mScopeTargetAcquisionCriteria deepCopy(this mScopeTargetAcquisionCriteria src)
        {
            if (src == null)
                return null;
            return new mScopeTargetAcquisionCriteria()
            {
                acquisitionFeePercentInRoll = src.acquisitionFeePercentInRoll,
                interestRate = src.interestRate,
                moneyFactor = src.moneyFactor,
                ratePercentInRoll = src.ratePercentInRoll,
                rebatePercentInRoll = src.rebatePercentInRoll,
                residualPct = src.residualPct,
                rvPercentInRoll = src.rvPercentInRoll,
                AcquisitionFee = src.AcquisitionFee,
                Incentive = src.Incentive,
                incentivePercentInRoll = src.incentivePercentInRoll,
                Rebate = src.Rebate
            };
        }
    }
}
