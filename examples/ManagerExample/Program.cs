// The client library TWS_Manager (006) against the running program, as a client application of the product uses it:
// - connects the event manager of the seeded user 210 (user-sip-210, token token-sip-210) to the program's event port;
// - makes one event happen: sends a call event of device 210 to the event service twice (the second, a repeat within 2 s, is
//   dropped by the event manager), and prints what the program sends back to the channels;
// - saves one parameter (DivertMethod) through the TWS web service and into the local database, and reads it back;
// - saves one file in the local file storage and reads it back.
// Needs the program (dotnet run --project TWS_Server_Console) and the TWS web service stand-in
// (dotnet run --project stubs/TwsWebService -- --port 8092) running.
// Usage: ManagerExample.exe [--event-port 8091] [--web http://127.0.0.1:8092]
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Database;
using TWS_Manager;
using TWS_Manager.Manager.libs;
using TWS_Models;
using TWS_Models.LocalDatabase;
using TWS_Models.Messenger;

namespace ManagerExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            CTwsManager.Ports.JSON.Servername = "127.0.0.1";
            CTwsManager.Ports.JSON.Port = args.Length > 1 && args[0] == "--event-port" ? int.Parse(args[1]) : 8091;
            int web = Array.IndexOf(args, "--web");
            CTwsManager.TWS_Url = web >= 0 ? args[web + 1] : "http://127.0.0.1:8092";
            CTwsManager.DbLiteManager = new CDbLiteManager(Path.Combine(Path.GetTempPath(), "ManagerExample-" + Guid.NewGuid().ToString("N") + ".db"));
            var user = new CUser { Guid = "user-sip-210", Token = new CToken { Guid = "token-sip-210", UserGuid = "user-sip-210" }, Parameters = CParameters.Instance };

            var recipient = new object();
            int calls = 0;
            CMessengerManager.GENERICEVENT_CALL.Register<CGenericCCo[]>(recipient, cco => { calls++; Console.WriteLine("> GENERICEVENT_CALL for {0}: call {1} on device {2}", user.Guid, cco[0].m_ccoId, cco[0].m_Connections[0].m_deviceNumber); }, user.Guid);
            CMessengerManager.PREFERENCECHANGED.Register<CMiniParameter>(recipient, p => Console.WriteLine("> PREFERENCECHANGED: {0} = {1}", p.Name, p.Value), "DivertMethod");

            var events = new CEventManager(user, EApplication.EApplication_TWS, "ManagerExample", "1.0", new CAppEnvironment());
            Console.WriteLine("> event manager connected to {0}:{1}: {2} (local address {3})", CTwsManager.Ports.JSON.Servername, CTwsManager.Ports.JSON.Port, events.IsConnected, events.LocalIp);
            Thread.Sleep(500); // the event service takes the new client in
            var callEvent = new CGenericEvent
            {
                eventType = "CallEvent", userGuid = user.Guid, objectName = "210",
                genericCallEvent = new[] { new CGenericCCo { m_ccoId = "example-call", m_ccoState = ECCoState.ECCoState_Active, m_Connections = new[] { new CGenericConnection { m_deviceNumber = "210", m_callLogId = "example-log" } } } },
            };
            events.SendGenericEvent(callEvent);
            events.SendGenericEvent(callEvent);
            Thread.Sleep(1000);
            Console.WriteLine("> call events sent: 2, received on GENERICEVENT_CALL: {0} (the repeat was dropped)", calls);

            CTwsManager.DbLiteManager.Save(new CUserDb { Guid = user.Guid });
            CParameters parameters = CTwsManager.ParameterManager.SetParameters(new[] { new CMiniParameter { Name = "DivertMethod", Value = "0" } });
            CListenerParameters.Init(parameters, user);
            parameters.DivertMethod.Value = 1;
            CMiniParameter saved = null;
            for (int i = 0; i < 50 && saved == null; i++, Thread.Sleep(100))
                saved = CTwsManager.DbLiteManager.GetFirst<CUserDb>().UserProfile.Parameters.FirstOrDefault(p => p.Name == "DivertMethod");
            Console.WriteLine("> parameter read back from the local profile: DivertMethod = {0}", saved?.Value ?? "(not saved: is the web service stand-in running?)");

            var files = new CFilesManager();
            files.Save("example/hello.txt", "hello.txt", new MemoryStream(Encoding.UTF8.GetBytes("Hello from the client library")));
            CFile file = files.Load("example/hello.txt");
            Console.WriteLine("> file read back: {0} ({1} bytes): {2}", file.Name, file.Size, new StreamReader(file.Stream).ReadToEnd());
            CListenerParameters.Reset();
            return calls == 1 && saved?.Value == "1" ? 0 : 1;
        }
    }
}
