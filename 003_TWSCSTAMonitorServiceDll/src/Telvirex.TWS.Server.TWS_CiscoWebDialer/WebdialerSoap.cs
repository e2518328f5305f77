using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace Telvirex.TWS.Server.TWS_CiscoWebDialer
{
    /// <summary>Client of Cisco Unified CM's WebDialer SOAP service (WebdialerSoapService70, namespace urn:WebdialerSoap), with the
    /// operations the CTI part calls.</summary>
    public class WebdialerSoap
    {
        /// <summary>The service's address; "///" stands for the CUCM host, which the caller puts in (the user part keeps the
        /// scheme's "//" apart from it).</summary>
        public string Url { get; set; } = "https://tws@///:8443/webdialer/services/WebdialerSoapService70";

        /// <summary>The phones (and their lines) of a user.</summary>
        public GetConfigResponse getProfileSoap(Credential cred, string userid)
        {
            string body = "<in0><password>" + SecurityElement.Escape(cred.password) + "</password><userID>" + SecurityElement.Escape(cred.userID) +
                          "</userID></in0><in1>" + SecurityElement.Escape(userid) + "</in1>";
            XElement result = Call("getProfileSoap", body);
            XElement list = result.Descendants().FirstOrDefault(e => e.Name.LocalName == "deviceInfoList");
            return new GetConfigResponse
            {
                deviceInfoList = list == null ? new WDDeviceInfo[0] : list.Elements().Select(d => new WDDeviceInfo
                {
                    deviceName = (string)d.Elements().FirstOrDefault(e => e.Name.LocalName == "deviceName"),
                    lines = d.Elements().Where(e => e.Name.LocalName == "lines").SelectMany(l => l.HasElements ? l.Elements() : new[] { l })
                             .Select(l => l.Value).ToArray(),
                }).ToArray(),
            };
        }

        // posts the RPC call and returns the SOAP body of the answer
        private XElement Call(string operation, string parameters)
        {
            string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                              "xmlns:urn=\"urn:WebdialerSoap\"><soapenv:Body><urn:" + operation + ">" + parameters + "</urn:" + operation +
                              "></soapenv:Body></soapenv:Envelope>";
            var request = (HttpWebRequest)WebRequest.Create(Url);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers.Add("SOAPAction", "\"urn:WebdialerSoap#" + operation + "\"");
            byte[] data = Encoding.UTF8.GetBytes(envelope);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            using (var response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                return XDocument.Load(stream).Descendants().First(e => e.Name.LocalName == "Body");
            }
        }
    }

    /// <summary>The user and password the service is called with.</summary>
    public class Credential
    {
        public string userID;
        public string password;
    }

    public class GetConfigResponse
    {
        public WDDeviceInfo[] deviceInfoList;
    }

    /// <summary>A phone of the user and its lines.</summary>
    public class WDDeviceInfo
    {
        public string deviceName;
        public string[] lines;
    }

    /// <summary>The user, phone and line a WebDialer call is made from.</summary>
    public class UserProfile
    {
        public string user;
        public string deviceName;
        public string lineNumber;
        /// <summary>Whether the user logs in by Extension Mobility.</summary>
        public bool supportEM;
    }
}
