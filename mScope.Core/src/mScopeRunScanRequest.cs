/*
 * Input for a scan run: an optional target payment, tracked lenders, process parameters, and the
 * raw request as a JSON object.
 */
using MARSE.Core;
using Newtonsoft.Json.Linq;

namespace mScope.Core
{
    public class mScopeRunScanRequest
    {
        public double? targetPayment { get; set; }
        public mScopeLender trackLender { get; set; }
        public mScopeParameters processParams { get; set; }
        public JObject Request { get; set; }
    }
}
