/*
 * Sends HTTP POST and GET requests, each with an async form and a blocking wrapper. Posts share
 * one static client configured once; each GET builds its own client that asks for JSON. Post turns
 * any failure into a null return plus the exception, while GET responses come back whatever their
 * status code.
 */
using SELRIVEX.Communication.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NLog;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace mScope.Process
{
    public class mScopeHttpClientHelper
    {
        private static NLog.Logger logger;
        private static HttpClient httpClient { get; set; }

        static mScopeHttpClientHelper()
        {
            logger = LogManager.GetCurrentClassLogger();
            httpClient = new HttpClient();
            // 6,000,000 ms is 100 minutes; the 500,000,000-byte cap limits how large a response
            // ReadAsStringAsync can load.
            httpClient.Timeout = TimeSpan.FromMilliseconds(6000000);
            httpClient.MaxResponseContentBufferSize = 500000000;
            // Every post from this shared client sends Connection: close, so connections are not
            // kept alive between posts.
            httpClient.DefaultRequestHeaders.ConnectionClose = true;
        }

        public static async Task<string> PostAsync(string uri, string data)
        {
            logger.Debug("httpClient call started");
            using (HttpResponseMessage response = await httpClient.PostAsync(uri, new StringContent(data)))
            {
                logger.Debug("httpClient call done");
                // A non-success status throws here, and Post catches it.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }
        
        public static string Post(string uri, string data, out Exception e)
        {
            e = null;
            try
            {
                // .Result wraps failures in an AggregateException, so e holds that wrapper rather
                // than the inner error.
                return PostAsync(uri, data).Result;
            }
            catch( Exception e1 )
            {
                logger.Error(e1);
                e = e1;
                return null;
            }
        }


        public static async Task<HttpResponseMessage> GetAsync(string uri)
        {
            using (var client = new HttpClient())
            {
                 client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                return await client.GetAsync(uri);
            }
        }

        public static HttpResponseMessage Get(string uri)
        {
            return GetAsync(uri).Result;
        }
    }
}
