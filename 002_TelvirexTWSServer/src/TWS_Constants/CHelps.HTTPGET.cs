using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace TWS_Constants
{
    public static partial class CHelps
    {
        private static readonly HttpClient s_http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>GET of hostPrefix + portAndPath ("http://127.0.0.1:" + "8080/index.php"), with the query string when one is given.</summary>
        public static Task<HttpResponseMessage> HTTPGET(string hostPrefix, string portAndPath, string query)
        {
            return s_http.GetAsync(hostPrefix + portAndPath + (string.IsNullOrEmpty(query) ? "" : "?" + query));
        }
    }
}
