/*
 * Data holders for report output. ReportSummaryData carries one vehicle's summary fields and
 * average spread plus a list of per-term rows, each with its best program, payment, spread and
 * legend. ReportDataModel pairs display fields with a vehicle record.
 */
using mScope.Core.Response;
using System.Collections.Generic;

namespace mScope.Process.Reports
{
    public class ReportDataModel
    {
        public string yearDisplay { get; set; }
        public string modelNumber { get; set; }
        public string model { get; set; }
        public string make { get; set; }

        public mScope.Core.mScopeVehicleData vehicle { get; set; }
    }

    public class ReportSummaryData
    {
        /// <summary>
        /// TermsData starts as an empty list, so callers can add term rows without a null check.
        /// </summary>
        public ReportSummaryData()
        {
            TermsData = new List<ReportSummaryDataTerm>();
        }
        public string maker { get; set; }

        public string model { get; set; }

        public string year { get; set; }

        public string MsCode { get; set; }
        public string ModelNumber { get; set; }

        public string Vehicle { get; set; }

        public double MSRP { get; set; }

        public double? AvgSpread { get; set; }
        public List<ReportSummaryDataTerm> TermsData { get; set; }
    }

    public class ReportSummaryDataTerm
    {
        public int Term { get; set; }
        public string BestProgram { get; set; }

        public double? BestPmt { get; set; }

        public double? Spread { get; set; }

        public string ProgramDescription { get; set; }
        public mScopeLegend Legend { get; set; }
    }
}
