using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Telvirex.TWS.Server.CTI;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using Xunit;
using static TWS_Server.Tests.SipTestData;

namespace TWS_Server.Tests
{
    /// <summary>The Cisco WebDialer's profile of a Cisco PBX link's user, asked at the link's address (https, port 8443, as CUCM serves
    /// it) from the program's start: the test's SOAP answer (TLS with its own certificate for 127.0.0.1, which the test trusts)
    /// plays the WebDialer; the line's phone is found in the profile.</summary>
    public class CiscoWebDialerTests
    {
        private const string Domain = "domain-cisco-test";
        private const string Link = "pbxlink-cisco-test";

        /// <summary>A self-signed certificate for 127.0.0.1 (EC P-256, with its key, no password).</summary>
        private const string Certificate = "MIIDggIBAzCCA0gGCSqGSIb3DQEHAaCCAzkEggM1MIIDMTCCAicGCSqGSIb3DQEHBqCCAhgwggIUAgEAMIICDQYJKoZIhvcNAQcBMBwGCiqGSIb3DQEMAQMwDgQIG/kOnDmOK1ICAggAgIIB4CARcroghCKiQunaRklAgbylajadnOkWkIvc228flWHq524rA7XmmCp2ZuYoFIK86UgFa1gcaY5WRZ+MMT1umHqrz+t+O4HA6IubpnP02z8O3QSXFHDhtqz4Dyv8FLGeA93eosw0DIGbOvhYP4JlYOt745K8Jnd+0yOrWntjRGAODBXNsudmSyy2tUZhfBHN+dJfIh84eM7MyNyJyNuHKP6Mc7aFyfBxV4Vs+9f19dPaKGDaQ3Y4hoKP1+E5kYotpOKGZZAq2gQu6b9sfUjP/cFhofh6yiwSFii0STqZu2hLGZLngQzt0FYIptSNvMut52oxHfN8jFxDN4B9c5p4Wb/LNQ+fk7RpDej8JOgeFchLhXpNZrqr7eUMaJ2bA4biMWHE9cEozWoaOrcoywv6mS0XmgMiuvaA3UT40IUPFpNpaw1uFnZb6MMgkXsnjsNr7AX4FQ7ApVz5a0VItstydgUnXULMzhvpkVXeBTPzwhVQRP5i2YPZG1Tf+VoWoW2MRR1sXvKwf5Qe8WPmM5/bVvI9ZGazNYiSvqwBoASspgFm2b74x8IBcmo4O+D+ib38PVnaCldIFc2vtiPyF+F1CCOwVxixXd7aD7nIZou9tACXsXpB6qLqambUwsiEyFWJPzCCAQIGCSqGSIb3DQEHAaCB9ASB8TCB7jCB6wYLKoZIhvcNAQwKAQKggbQwgbEwHAYKKoZIhvcNAQwBAzAOBAi/iKAOieGXDQICCAAEgZBXBn4bMZ3NsnKEpCcXapidJx/lLi3zknG1yj0gVjI+bb8zWkew8thmN1ZLeiQvSrp+uW5Tg/04EK4BweREb0Lh6sa/WetZszb0y1yCnBRBuTWG4MVGLmPZVF+UsiSoI+ARWcm0KjSDORqnRBk3oZA80OcH426zq4PiO8pjUQlTWWJvQMJuTQ8V6JQy0kKIh9kxJTAjBgkqhkiG9w0BCRUxFgQURrnJCp49OISBwdzbDaSXM1dyeV4wMTAhMAkGBSsOAwIaBQAEFG5vAaIwLokHWjnZIXw03f2U09g+BAgC9zGRYDYUKAICCAA=";

        /// <summary>
        /// Lists one device, SEP001122334455, whose line item begins with 4001. MakeCall for 4001
        /// must find this device, which the console check confirms.
        /// </summary>
        private const string Profile = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
            "<soapenv:Body><ns1:getProfileSoapResponse xmlns:ns1=\"urn:WebdialerSoap\"><getProfileSoapReturn><description>Success</description>" +
            "<deviceInfoList><item><deviceName>SEP001122334455</deviceName><lines><item>4001 ; Cisco-Partition</item></lines></item></deviceInfoList>" +
            "<responseCode>0</responseCode></getProfileSoapReturn></ns1:getProfileSoapResponse></soapenv:Body></soapenv:Envelope>";

        [Fact]
        public void OpenCall_AsksTheWebDialerForTheLinkUsersProfile_MakeCallFindsTheLinesPhone()
        {
            // Started before the program, so the profile request finds a listener when MakeCall
            // runs.
            var webDialer = new TcpListener(IPAddress.Loopback, 8443);
            webDialer.Start();
            string request = null;
            // The request text is captured in the closure. Joining the thread below makes it
            // readable here.
            var answered = new Thread(() => request = Answer(webDialer.AcceptTcpClient())) { IsBackground = true };
            answered.Start();
            // The context is initialised before saving, so the domain and the link go to the
            // configured database. The port dictionary passed in is empty.
            CContext.Init(System.Configuration.ConfigurationManager.AppSettings["DataPath"], System.Configuration.ConfigurationManager.AppSettings["ConfigPath"], new Dictionary<string, int>());
            CContext.Database.Save(new CDomain { Guid = Domain, Name = "cisco-test" });
            // Ip is where the WebDialer is asked, and Username and Password become the credentials
            // in the SOAP body.
            CContext.Database.Save(new CPbxLink { Guid = Link, DomainGuid = Domain, PbxType = EPbxType.CISCO, Protocol = EPbxProtocol.E_CSTA, Ip = "127.0.0.1", Port = 2748, Username = "wduser", Password = "wdpass" });
            var console = new TestContext.ConsoleCapture();
            // The callback is process-wide, so the previous one is kept and restored in finally.
            RemoteCertificateValidationCallback validation = ServicePointManager.ServerCertificateValidationCallback;
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => certificate.Subject == "CN=127.0.0.1";
            TWS_Server_Console.Program.Start();
            try
            {
                // The monitor's genericProvider dictionary is keyed by the link's Guid.
                var link = (CProvider)CtiSeed.Monitor(Domain).genericProvider[Link];
                new CCiscoOpenCall(link).MakeCall("4001", "0611223344");

                // The listener thread ends only after it has answered, so a five-second join shows
                // the WebDialer was asked.
                Assert.True(answered.Join(5000), "the WebDialer was not asked");
                Assert.StartsWith("POST /webdialer/services/WebdialerSoapService70 HTTP/1.1", request);
                Assert.Contains("SOAPAction: \"urn:WebdialerSoap#getProfileSoap\"", request);
                // in0 carries the link's password and user id, and in1 repeats the user id.
                Assert.Contains("<urn:getProfileSoap><in0><password>wdpass</password><userID>wduser</userID></in0><in1>wduser</in1></urn:getProfileSoap>", request);
                Assert.Contains("CCiscoOpenCall.MakeCall 4001 to 0611223344: device SEP001122334455", console.ToString());
            }
            finally
            {
                TWS_Server_Console.Program.Stop();
                ServicePointManager.ServerCertificateValidationCallback = validation;
                console.Dispose();
                webDialer.Stop();
                // The context is initialised again after the program has stopped, so the test's
                // domain and link can be deleted.
                CContext.Init(System.Configuration.ConfigurationManager.AppSettings["DataPath"], System.Configuration.ConfigurationManager.AppSettings["ConfigPath"], new Dictionary<string, int>());
                CContext.Database.Delete<CDomain>(Domain);
                CContext.Database.Delete<CPbxLink>(Link);
            }
        }

        /// <summary>Reads one HTTPS request (headers and body) and answers it with the profile.</summary>
        private static string Answer(TcpClient client)
        {
            using (client)
            using (var tls = new SslStream(client.GetStream()))
            {
                // Loads the base64 certificate with its key using an empty password, and serves
                // TLS with it.
                tls.AuthenticateAsServer(new X509Certificate2(Convert.FromBase64String(Certificate), ""));
                var buffer = new byte[4096];
                // Each call decodes whatever one Read returned and appends it to the request.
                Func<string> read = () => Encoding.UTF8.GetString(buffer, 0, tls.Read(buffer, 0, buffer.Length));
                string request = "";
                while (!request.Contains("\r\n\r\n")) request += read();
                // Reads the body length from the headers, case-insensitively. The loop below
                // counts body characters after the blank line: a request 500 characters long with
                // the blank line at index 200 has 500 − 200 − 4 = 296.
                int length = int.Parse(Regex.Match(request, @"Content-Length: (\d+)", RegexOptions.IgnoreCase).Groups[1].Value);
                while (request.Length - request.IndexOf("\r\n\r\n", StringComparison.Ordinal) - 4 < length) request += read();

                byte[] body = Encoding.UTF8.GetBytes(Profile);
                // Content-Length counts the UTF-8 bytes of the body, and Connection: close ends
                // the exchange after this single answer.
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                tls.Write(head.Concat(body).ToArray());
                tls.Flush();
                return request;
            }
        }
    }
}
