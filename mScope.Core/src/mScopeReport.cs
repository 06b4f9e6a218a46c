/*
 * Data carried into report generation. A report request bundles the process id, per-term results,
 * the original request, and the settings used to compose and process the report.
 */
using MARSE.Core;
using System;

namespace mScope.Core
{
    public class mScopeReportParameters
    {
        public MarseConstants.ScanModeEnum scanMode { get; set; }
        public int ZIP { get; set; }
        public int creditScore { get; set; }
        public double Cash { get; set; }
        public int annualMileage { get; set; }
        public string Market { get; set; }
        public string[] trackLender { get; set; }
        public MarseConstants.CalcTypeEnum[] trackLenderCalcType { get; set; }
        public bool trackCaptive { get; set; }
    }
    public class mScopeReportRequest
    {
        public Guid processId { get; set; }
        public mScopeTermResponse[] Term { get; set; }
        public mScopeResponse mScopeData { get; set; }
        public mScopeRequest mScopeRequest { get; set; }
        public mScopeReportParameters composeParams { get; set; }
        public mScopeParameters processParams { get; set; }
        /// <summary>
        /// Set to the local clock time when the object is created, unlike createdTS on the report
        /// response, which uses UTC.
        /// </summary>
        public DateTime callTimeStampLocalTimeZone { get; set; } = DateTime.Now;
        public mScopeReportTypeEnum reportType { get; set; }

    }
    
}
