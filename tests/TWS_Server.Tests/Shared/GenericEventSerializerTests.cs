/*
 * Round-trips generic events through the four serializer pairs of CGenericEventSerializer: XML,
 * JSON text, JSON bytes and the plain byte form. RoundTrips returns one deserialized copy per
 * pair, so each assertion covers all four. A call event and a queue event are checked through a
 * joined string of their key fields, and three arbitrary bytes must make both byte deserializers
 * return null.
 */
using Telvirex.TWS.GenericClass;
using TWS_Constants;
using Xunit;

namespace TWS_Server.Tests
{
    public class GenericEventSerializerTests
    {
        [Fact]
        public void GenericEvent_RoundTripsThroughXmlJsonAndBytes()
        {
            TestContext.Fresh();
            var serializer = new CGenericEventSerializer();
            var callEvent = new CGenericEvent
            {
                eventType = "CallEvent",
                userGuid = "user1",
                genericCallEvent = new[] { new CGenericCCo { m_ccoState = ECCoState.Idle, m_Connections = new[] { new CGenericConnection("dom1", "user1", "conn1") { m_deviceNumber = "201" } } } },
            };

            // A local function over serializer; every entry serializes and deserializes ev with
            // one matching pair.
            CGenericEvent[] RoundTrips(CGenericEvent ev) => new[]
            {
                serializer.deserializeXmlToGenericEvent(serializer.serializeGenericEventToXmlFromObject(ev)),
                serializer.deserializeJSONToGenericEvent(serializer.serializeGenericEventToJSONFromObject(ev)),
                serializer.deserializeByteJSONToGenericEvent(serializer.serializeGenericEventToJSONBytesFromObject(ev)),
                serializer.deserializeByteToGenericEvent(serializer.serializeGenericEventFromObject(ev)),
            };

            // A queue call as CQueueManager sends it (CallQueueEvent).
            var queued = new CGenericConnection("dom1", "queue1", "conn2") { m_deviceNumber = "660" };
            // This constructor is expected to set eventType to CallQueueEvent and to carry the
            // queued connection's device number, both checked on the next line.
            var queueEvent = new CGenericEvent("queue1", "queue1", "660", new[] { new CGenericQueuedCCo { m_ccoId = "conn2", m_QueueConnections = new CGenericQueueConnection(ref queued) } });
            Assert.All(RoundTrips(queueEvent), e => Assert.Equal("CallQueueEvent|conn2|660", e.eventType + "|" + e.genericCallQueueEvent[0].m_ccoId + "|" + e.genericCallQueueEvent[0].m_QueueConnections.m_deviceNumber));
            // compared by value: the enum's other spellings of Idle share its value, so its name may print as any of them
            Assert.All(RoundTrips(callEvent), e => Assert.Equal("CallEvent|user1|" + (int)ECCoState.Idle + "|201", e.eventType + "|" + e.userGuid + "|" + (int)e.genericCallEvent[0].m_ccoState + "|" + e.genericCallEvent[0].m_Connections[0].m_deviceNumber));
            // Bytes that are in neither format give null instead of an exception.
            Assert.Null(serializer.deserializeByteToGenericEvent(new byte[] { 1, 2, 3 }));
            Assert.Null(serializer.deserializeByteJSONToGenericEvent(new byte[] { 1, 2, 3 }));
        }
    }
}
