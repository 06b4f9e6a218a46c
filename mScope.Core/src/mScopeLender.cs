/*
 * Lender selection: a list of lender names plus the includeCaptive flag.
 */
using Newtonsoft.Json;

namespace mScope.Core
{
    public class mScopeLender
    {
        public string[] Lender { get; set; }
        public bool includeCaptive { get; set; }
    }
}
