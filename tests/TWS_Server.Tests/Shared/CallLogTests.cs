/*
 * Saves built connections through CGenericConnection.save and updateQueueSpeakerInfo, then reads
 * back the documents, histories and notifications they write. EndedCall builds a fixed, terminated
 * incoming call for user1 in domain dom1 whose timings give the durations checked here; the export
 * tests use it too. QueueConnection builds a queue connection under a fresh guid, with its caller
 * as both user and speaker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telvirex.TWS.GenericClass;
using TWS_Constants;
using TWS_Context;
using TWS_Database;
using Xunit;

namespace TWS_Server.Tests
{
    public class CallLogTests
    {
        public CallLogTests() { TestEntryAssembly.Ensure(); TestContext.Fresh(); }

        /// <summary>An incoming call from the number to user1's device 201 that ended, answered after 5 s and talked 60 s, or not answered.</summary>
        internal static CGenericConnection EndedCall(string number, bool answered)
        {
            // Ringing runs from 10:00:00 to 10:00:05; an answered call ends at 65 s, giving 60 s
            // of talk, and an unanswered one ends at the 5 s answer time.
            var start = new DateTime(2024, 3, 14, 10, 0, 0);
            return new CGenericConnection("dom1", "user1", "conn1")
            {
                m_deviceNumber = "201",
                m_callLogId = Guid.NewGuid().ToString(),
                m_connectionDirection = EConnectionDirection.Incoming,
                m_currentState = EConnectionState.Terminated,
                m_timeStart = start,
                m_timeStart1 = start.AddSeconds(5),
                m_timeEnd = answered ? start.AddSeconds(65) : start.AddSeconds(5),
                m_Users = new[] { new CGenericUser { m_publicUserNumber = number, Firstname = "Jean", Lastname = "Dupont" } },
            };
        }

        [Fact]
        public void Save_EndedQueueCall_WritesTheClosedDocumentItsHistoryAndTheQueueCopy()
        {
            var call = EndedCall("0612345678", answered: true);
            // A queue guid makes the save also write a history owned by the queue, with the same
            // call id.
            call.m_queueGuid = "queue1";
            CGenericConnection.save(call, false);

            var doc = CContext.Database.Queryable<CDocument>().Single(d => d.Guid == call.m_callLogId);
            Assert.False(doc.IsOpen);
            Assert.Equal(1, doc.Call.Success);
            Assert.Equal("0612345678", doc.Call.Speakers.Single().Phone);
            var histories = CContext.Database.Queryable<CCallHistory>().ToList();
            var mine = histories.Single(h => h.UserGuid == "user1");
            // The 65 s total is 5 s ringing plus 60 s speaking, and 14 is the start date's day of
            // the month.
            Assert.Equal(new[] { 65, 5, 60, 14 }, new[] { mine.TimeTotal, mine.TimeRinging, mine.TimeSpeaking, mine.CallDayOfMonth });
            Assert.Equal("Dupont", mine.ContactLastName);
            Assert.Contains(histories, h => h.UserGuid == "queue1" && h.CallId == call.m_callLogId);
            // An answered call must leave no missed-call notification.
            Assert.Empty(CContext.Database.Queryable<CNotification>());
        }

        [Fact]
        public void Save_MissedIncomingCalls_CountInTheOwnersMissedCallNotification()
        {
            // Two missed calls from different numbers update one notification for user1 to a count
            // of 2, rather than adding a second one.
            CGenericConnection.save(EndedCall("0612345678", answered: false), false);
            CGenericConnection.save(EndedCall("0700000000", answered: false), false);

            var notification = CContext.Database.Queryable<CNotification>().Single();
            Assert.Equal(new[] { "user1", "2" }, new[] { notification.OwnerGuid, notification.Parameter });
            Assert.All(CContext.Database.Queryable<CDocument>(), d => Assert.Equal(0, d.Call.Success));
        }

        [Fact]
        public void UpdateQueueSpeakerInfo_ResolvesTheCallerAndHidesTheRedListedRedirectedParty()
        {
            // The test expects the caller's +33 number to resolve to this contact through its
            // stored reverse-number entry, giving person p1.
            CContext.Database.Save(new CContact { Guid = "c1", PersonGuid = "p1", Firstname = "Jean", Lastname = "Dupont",
                PhoneNumbers = new List<CPhoneNumber> { new CPhoneNumber { PhoneNumberReverse = "876543216" } } });
            var caller = new CGenericUser { m_publicUserNumber = "+33612345678" };
            // The redirected party is red-listed and marked for update; it must still get a
            // PersonGuid, but its number is hidden as 000 and its phone tagged RedList.
            var redirected = new CGenericUser { m_publicUserNumber = "0699999999", m_rawUserNumber = "0699999999", m_IsRedList = true, m_needUpdate = true };
            var queue = QueueConnection(caller);
            queue.p_genericQueueSpeakers = new[] { new CGenericUser { m_rawUserNumber = "300" } };
            queue.p_genericLastRedirectedSpeaker = redirected;

            CGenericConnection.updateQueueSpeakerInfo(queue);

            // The caller keeps its number and gains the contact's person and full name.
            Assert.Equal(new[] { "p1", "Jean Dupont", "+33612345678" }, new[] { caller.PersonGuid, caller.m_UserInfoName, caller.m_publicUserNumber });
            Assert.NotNull(redirected.PersonGuid);
            Assert.Equal(new[] { "000", "RedList" }, new[] { redirected.m_publicUserNumber, redirected.Phones.Single().RedList });
            // The queue's document is found by the queue guid as owner and holds the resolved
            // caller as its only speaker.
            var doc = CContext.Database.Queryable<CDocument>().Single(d => d.OwnerGuid == queue.m_queueGuid);
            Assert.Equal("p1", doc.Call.Speakers.Single().PersonGuid);
        }

        [Fact]
        public void UpdateQueueSpeakerInfo_WithoutQueueSpeaker_GivesTheCallerAnUnidentifiedCard()
        {
            // This number matches no stored contact, and no queue speakers are set.
            var caller = new CGenericUser { m_publicUserNumber = "0612345678" };
            var queue = QueueConnection(caller);

            CGenericConnection.updateQueueSpeakerInfo(queue);

            // Without a queue speaker the caller gets a placeholder card: the French last name,
            // number 000 and RedList code 08, and the document's speaker carries the same 000.
            Assert.Equal(new[] { "Non identifiée", "000", "08" }, new[] { caller.Lastname, caller.m_publicUserNumber, caller.Phones.Single().RedList });
            Assert.Equal("000", CContext.Database.Queryable<CDocument>().Single().Call.Speakers.Single().Phone);
        }

        private static CGenericConnection QueueConnection(CGenericUser caller)
        {
            string queueGuid = Guid.NewGuid().ToString();
            // The same guid is the connection's user and its m_queueGuid, so the written document
            // is found by that guid as owner.
            return new CGenericConnection("dom1", queueGuid, "conn1")
            {
                m_queueGuid = queueGuid,
                m_deviceNumber = "300",
                m_connectionDirection = EConnectionDirection.UCDKINTERNALNUMBER_OUTBOUND,
                m_Users = new[] { caller },
                p_genericSpeakers = new[] { caller },
            };
        }
    }
}
