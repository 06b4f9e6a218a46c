/*
 * Plain property bags with no behavior: ReportAverageData groups a minimum, maximum and average
 * ReportData with two rebate values and a year string, and ReportData gathers ranks, position,
 * term, spread and program info around one vehicle response and its vehicle data.
 */
using System;
using mScope.Core;

namespace mScope.Process.Reports
{
    public class ReportAverageData
    {
        public ReportData itemMin { get; set; }
        public ReportData itemMax { get; set; }
        public ReportData itemAverage { get; set; }
        public Double tRebate { get; set; }
        public Double cRebate { get; set; }
        public String year { get; set; }
    }


    public class ReportData
    {
        public Double? tRank { get; set; }
        public Double? cRank { get; set; }
        public String Position { get; set; }
        public Guid uid { get; set; }
        public mScopeVehicleResponse Item { get; set; }
        public Int32 Term { get; set; }
        public mScopeVehicleData Vehicle { get; set; }
        public Double? weightedSpread { get; set; }
        public mScopeProgramInfo programInfo { get; set; }
    }
}
