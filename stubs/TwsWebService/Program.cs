// Stand-in for the product's TWS web service (another program of the product, not in these sources), of which the client library
// 006_Manager calls User.TWS_SetMiniParameter (CWebServicesManager): it keeps each user's mini parameters (by the user's token)
// and answers each call with the result of saving it.
// Protocol: POST http://127.0.0.1:<port>/User/TWS_SetMiniParameter with the JSON {"token": "...", "parameter": {"Name": "...",
// "Value": "..."}}; the answer is a CResult in JSON: {"ErrorMessage": ...} when the name is empty or the token missing,
// else {"InfoMessage": "<name> = <value> saved (was <old value>)"}.
// Usage: TwsWebService.exe --port 8092 (serves until killed).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TwsWebService
{
    public class Program
    {
        /// <summary>Each token's mini parameters, name to value.</summary>
        public ConcurrentDictionary<string, ConcurrentDictionary<string, string>> Parameters { get; } = new ConcurrentDictionary<string, ConcurrentDictionary<string, string>>();

        private readonly HttpListener m_listener = new HttpListener();

        public static void Main(string[] args)
        {
            int port = args.Length == 2 && args[0] == "--port" ? int.Parse(args[1]) : 8092;
            Start(port);
            Console.WriteLine("TWS web service stand-in on http://127.0.0.1:{0}/", port);
            Thread.Sleep(Timeout.Infinite);
        }

        public static Program Start(int port)
        {
            var program = new Program();
            program.m_listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            program.m_listener.Start();
            new Thread(program.Serve) { IsBackground = true, Name = "TwsWebService" }.Start();
            return program;
        }

        public void Stop() => m_listener.Close();

        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = m_listener.GetContext();
                    string answer;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        answer = context.Request.Url.AbsolutePath == "/User/TWS_SetMiniParameter"
                            ? SetMiniParameter(JObject.Parse(reader.ReadToEnd()))
                            : JsonConvert.SerializeObject(new { ErrorMessage = "No operation " + context.Request.Url.AbsolutePath });
                    byte[] data = Encoding.UTF8.GetBytes(answer);
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();
                }
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                // stopped
            }
        }

        private string SetMiniParameter(JObject request)
        {
            string token = (string)request["token"], name = (string)request["parameter"]?["Name"], value = (string)request["parameter"]?["Value"];
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(name))
                return JsonConvert.SerializeObject(new { ErrorMessage = "TWS_SetMiniParameter: a token and a parameter name are needed" });
            var parameters = Parameters.GetOrAdd(token, _ => new ConcurrentDictionary<string, string>());
            parameters.TryGetValue(name, out string old);
            parameters[name] = value;
            return JsonConvert.SerializeObject(new { InfoMessage = name + " = " + value + " saved (was " + (old ?? "unset") + ")" });
        }
    }
}
