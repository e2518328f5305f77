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

            var back = new[]
            {
                serializer.deserializeXmlToGenericEvent(serializer.serializeGenericEventToXmlFromObject(callEvent)),
                serializer.deserializeJSONToGenericEvent(serializer.serializeGenericEventToJSONFromObject(callEvent)),
                serializer.deserializeByteJSONToGenericEvent(serializer.serializeGenericEventToJSONBytesFromObject(callEvent)),
                serializer.deserializeByteToGenericEvent(serializer.serializeGenericEventFromObject(callEvent)),
            };

            // compared by value: the enum's other spellings of Idle share its value, so its name may print as any of them
            Assert.All(back, e => Assert.Equal("CallEvent|user1|" + (int)ECCoState.Idle + "|201", e.eventType + "|" + e.userGuid + "|" + (int)e.genericCallEvent[0].m_ccoState + "|" + e.genericCallEvent[0].m_Connections[0].m_deviceNumber));
            Assert.Null(serializer.deserializeByteToGenericEvent(new byte[] { 1, 2, 3 }));
            Assert.Null(serializer.deserializeByteJSONToGenericEvent(new byte[] { 1, 2, 3 }));
        }
    }
}
