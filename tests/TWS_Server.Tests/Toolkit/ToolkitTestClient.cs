using System;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using TWS_Context;
using TWS_Database;
using static TWS_Server.Tests.SipTestData;

namespace TWS_Server.Tests
{
    /// <summary>The toolkit tests' HTTP client of the running program's toolkit web service (Port.Toolkit), and their token:
    /// a CToken of the SIP tests' user, stored before the program starts.</summary>
    internal static class ToolkitTestClient
    {
        public const string Token = "token-toolkit-test";

        /// <summary>The SIP tests' configuration (registrar at the peer's port) and the token of its user.</summary>
        public static void WriteToolkit(int registrarPort)
        {
            SipTestData.Write(registrarPort);
            // The token is stored directly, before the program starts, so the service finds it as
            // a delivered token of User.
            CContext.Database.Save(new CToken { Guid = Token, UserGuid = User, DeliveryTime = DateTime.Now });
        }

        public static void RemoveToolkit()
        {
            SipTestData.Remove();
            // The token is not part of SipTestData, so it is deleted here.
            CContext.Database.Delete<CToken>(Token);
        }

        /// <summary>GET http://127.0.0.1:Port.Toolkit/Toolkit/operation?query; the answer's XML.</summary>
        public static XElement Get(string operation, string query = "")
        {
            using (var client = new WebClient())
            {
                // "?" is appended even for an empty query. Callers URL-encode the values
                // themselves, such as %2B for "+".
                return XElement.Parse(client.DownloadString(Url(operation) + "?" + query));
            }
        }

        public static int GetInt(string operation, string query) => int.Parse(Get(operation, query).Value);

        /// <summary>POST of a JSON body.</summary>
        public static XElement Post(string operation, string json)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                // UploadString sends POST by default.
                return XElement.Parse(client.UploadString(Url(operation), json));
            }
        }

        /// <summary>The first descendant element of that local name (the answers' elements carry their data contract's namespace).</summary>
        public static XElement Field(this XElement answer, string name) => answer.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == name);

        private static string Url(string operation) => $"http://127.0.0.1:{CContext.Ports["Toolkit"]}/Toolkit/{operation}";
    }
}
