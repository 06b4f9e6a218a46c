/*
 * Result types for report generation: a process id and name, and a response listing each produced
 * report with its location and type.
 */
using System;
using System.Collections.Generic;

namespace mScope.Core
{
    public class mScopeProcess
    {
        public Guid processId { get; set; }
        public string processName { get; set; }
        /// <summary>
        /// A const, so it belongs to the type rather than to each instance.
        /// </summary>
        public const string Name = "mScope";
    }
    public class mScopeReportResponse
    {
        public DateTime createdTS { get; set; } = DateTime.UtcNow;
        public bool isAnyData = true;
        public string rawjsonUri { get; set; }
        public List<mScopeReportResponseItem> Item { get; set; }
    }
    public class mScopeReportResponseItem
    {
        public string reportUri { get; set; }
        public string blobName { get; set; }
        public string reportName { get; set; }
        public mScopeReportTypeEnum reportType { get; set; }
    }
}
