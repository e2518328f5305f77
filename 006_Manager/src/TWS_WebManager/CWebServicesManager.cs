using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TWS_Database;
using TWS_Manager;
using TWS_Models;

namespace TWS_WebManager
{
    /// <summary>The clients of the TWS web service (at CTwsManager.TWS_Url): each operation is a POST of its arguments in JSON to
    /// &lt;url&gt;/&lt;service&gt;/&lt;operation&gt;, answered by a CResult in JSON.</summary>
    public class CWebServicesManager
    {
        public static CWebServicesManager Instance { get; } = new CWebServicesManager();

        public CUserWebService User { get; } = new CUserWebService();
    }

    public class CUserWebService
    {
        private static readonly HttpClient s_http = new HttpClient();

        public async Task<CResult> TWS_SetMiniParameterAsync(string token, CMiniParameter parameter)
        {
            var content = new StringContent(JsonConvert.SerializeObject(new { token, parameter }), Encoding.UTF8, "application/json");
            HttpResponseMessage response = await s_http.PostAsync(CTwsManager.TWS_Url.TrimEnd('/') + "/User/TWS_SetMiniParameter", content);
            return JsonConvert.DeserializeObject<CResult>(await response.Content.ReadAsStringAsync());
        }
    }
}
