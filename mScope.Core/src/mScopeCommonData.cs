/*
 * Enumerations shared by the mScope request, parameter and response types. The explicit numbers
 * fix each member's integer value, which is what Json.NET writes for an enum unless told
 * otherwise.
 */
using MARSE.Core;

namespace mScope.Core
{
    public enum mScopeDollarPercentEnum
    {
        Dollars = 0,
        Percent = 1,
    }
    public enum mScopePriceBaseTypeEnum
    {
        MSRP = 0,
        Cost = 1
    }
    public enum mScopeSortTypeEnum
    {
        HighestPVI = 0,
        BestPayment = 1,
        Vehicle = 2,
        LowestPayment = 3,
        HighestMSRP = 4
    }
    public enum mScopeReportTypeEnum
    {
        NoReport=0,
        Excel=1,
        HTML=2
    }
    public enum mScopeTargetAcquisionMethodEnum
    {
        Payment = 0,
        GainLoss = 1
    }
    public enum mScopeScanTargetAcquisitionTypeEnum
    {
        Undefined,
        Tracked,
        NotUsed,
        TargetAcquired,
    }
}
