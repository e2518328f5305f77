/*
 * Writes and removes a fixed SIP test configuration in the program's database: a domain, its SIP
 * PBX link, a user with device 601 and queue 650, plus optional rules and parameters. Both Write
 * and Remove first call CContext.Init with the App.config paths. Save throws on a failed save, so
 * a test stops at setup instead of running against partial data. WaitFor lets tests poll for
 * outcomes that happen in the background.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using TWS_Constants;
using TWS_Context;
using TWS_Database;

namespace TWS_Server.Tests
{
    /// <summary>The SIP monitor tests' configuration in the program's database (App.config DataPath), written before
    /// Program.Start: a domain with a SIP PBX link at 127.0.0.1, a user whose device 601 has a virtual SIP phone registering at
    /// the test's registrar, and the phone queue 650 (its account on the PJSIP service, at 127.0.0.1).</summary>
    internal static class SipTestData
    {
        public const string Domain = "domain-sip-test";
        public const string User = "user-sip-test";
        public const string Phone = "601";
        public const string QueueNumber = "650";
        /// <summary>The rules controller reads an owner's rules only when its guid is a GUID.</summary>
        public const string Queue = "6f1c2b7e-3d4a-4e5f-8a9b-0c1d2e3f4650";

        public static void Write(int registrarPort, CRule rule = null, params CParameter[] parameters)
        {
            // A null rule becomes an empty array, so the single-rule form also writes no rule.
            Write(registrarPort, rule == null ? new CRule[0] : new[] { rule }, parameters);
        }

        public static void Write(int registrarPort, CRule[] rules, params CParameter[] parameters)
        {
            var settings = ConfigurationManager.AppSettings;
            // Initializes the context from DataPath and ConfigPath with an empty port map before
            // any save.
            CContext.Init(settings["DataPath"], settings["ConfigPath"], new Dictionary<string, int>());
            Save(new CDomain { Guid = Domain, Name = "sip-test" });
            // The SIP PBX link points the domain at the test's registrar on 127.0.0.1.
            Save(new CPbxLink { Guid = "pbxlink-sip-test", DomainGuid = Domain, PbxType = EPbxType.SIP, Protocol = EPbxProtocol.PROTOCOL_EXTERN_SERCTI, Ip = "127.0.0.1", Port = registrarPort });
            Save(new CContact
            {
                Guid = User, IsUser = true, DomainGuid = Domain,
                Devices = new List<CDevice>
                {
                    new CDevice
                    {
                        // Device 601 uses the peer as proxy with username 601; its password is
                        // stored Base64 encoded.
                        Guid = "device-sip-test", Number = Phone, DomainGuid = Domain, Type = EDeviceType.DT_SOFTIP,
                        Protocole = EProtocol.PROTOCOL_EXTERN_SERCTI, IsSoftphoneNotSupervised = true,
                        SipConfiguration = new CSipConfiguration { Proxy = "127.0.0.1", ProxyPort = registrarPort, Username = Phone, Password = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("secret")) },
                    },
                },
            });
            // The queue's device 650 has a proxy but no proxy port.
            Save(new CPhoneQueue
            {
                Guid = Queue, DomainGuid = Domain, UserGuid = User,
                Device = new CDevice { Number = QueueNumber, DomainGuid = Domain, SipConfiguration = new CSipConfiguration { Proxy = "127.0.0.1", Username = QueueNumber } },
            });
            // Rules are saved first, then parameters, in the order given.
            foreach (CRule rule in rules) Save(rule);
            foreach (CParameter parameter in parameters) Save(parameter);
        }

        /// <summary>A rule of the queue (PHP rules of the owner are the ones the routing script plays).</summary>
        public static CRule QueueRule(EForwardType type, string forwardNumber, int priority = 1)
        {
            // The guid comes from the priority, so two rules in one test need different priorities
            // to get different guids.
            return new CRule
            {
                Guid = "rule-sip-test-" + priority, UserGuid = Queue, ApplicationGuid = CTwsApplicationsGuids.PHP, RuleType = ERuleType.User, Priority = priority,
                ActivationState = ERuleActivationState.Activated, ForwardType = type, ForwardTypeShort = EForwardTypeShort.SIPSHORT_SIP, ForwardNumber = forwardNumber,
            };
        }

        /// <summary>Removes what the tests wrote (the database is opened again when the program stopped).</summary>
        public static void Remove()
        {
            var settings = ConfigurationManager.AppSettings;
            CContext.Init(settings["DataPath"], settings["ConfigPath"], new Dictionary<string, int>());
            CContext.Database.Delete<CDomain>(Domain);
            CContext.Database.Delete<CPbxLink>("pbxlink-sip-test");
            CContext.Database.Delete<CContact>(User);
            CContext.Database.Delete<CContact>("contact-660");
            CContext.Database.Delete<CPhoneQueue>(Queue);
            // Rows without fixed guids are found by owner and deleted by id list; parameters owned
            // by User are included, which covers DivertMethod.
            CContext.Database.Delete<CRule>(CContext.Database.Queryable<CRule>().Where(r => r.UserGuid == Queue).Select(r => r.Guid).ToList(), 100);
            CContext.Database.Delete<CAuthorization>(CContext.Database.Queryable<CAuthorization>().Where(a => a.SomethingGuid == Queue).Select(a => a.Guid).ToList(), 100);
            CContext.Database.Delete<CParameter>(CContext.Database.Queryable<CParameter>().Where(p => p.OwnerGuid == Queue || p.OwnerGuid == User).Select(p => p.Guid).ToList(), 100);
            CContext.Database.Delete<CDocument>(CContext.Database.Queryable<CDocument>().Where(d => d.OwnerGuid == Queue).Select(d => d.Guid).ToList(), 100);
            CContext.Database.Delete<CCallHistory>(CContext.Database.Queryable<CCallHistory>().Where(h => h.UserGuid == Queue).Select(h => h.Guid).ToList(), 100);
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 10)
        {
            // Checks the condition up to seconds×10 times, sleeping 100 ms after each miss, then
            // returns one last check. With the default of 10 seconds that is at most 100 sleeps;
            // if the condition is true at once, nothing sleeps.
            for (int i = 0; i < seconds * 10 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        private static void Save<T>(T entity)
        {
            var result = CContext.Database.Save(entity);
            // A failed save throws with the database's error message.
            if (!result.Ok) throw new InvalidOperationException(result.ErrorMessage);
        }
    }
}
