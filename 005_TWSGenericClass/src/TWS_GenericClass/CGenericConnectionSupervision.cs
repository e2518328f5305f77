/*
 * Snapshot of one supervised connection that CGenericDevice.sendGenericSupervisionEvent wraps into
 * a CallSupervisionEvent for the users supervising the device.
 */
namespace Telvirex.TWS.GenericClass
{
    /// <summary>A supervised connection's event (CGenericEvent.genericCallSupervisionEvent).</summary>
    public class CGenericConnectionSupervision
    {
        /// <summary>The supervised device, its owner, the connection and its call's state.</summary>
        public string m_deviceNumber;
        public string m_userGuid;
        public string m_connectionId;
        public TWS_Constants.EConnectionState m_currentState;
        public TWS_Constants.ECCoState m_ccoState;
        public CGenericUser[] m_Users;

        public CGenericConnectionSupervision()
        {
        }

        /// <summary>
        /// Copies the fields when the event is built; m_Users shares the connection's array at that
        /// moment, so a later updateGenericUser, which assigns a new array, leaves this snapshot
        /// unchanged.
        /// </summary>
        public CGenericConnectionSupervision(CGenericConnection connection, TWS_Constants.ECCoState ccoState)
        {
            m_deviceNumber = connection.m_deviceNumber;
            m_userGuid = connection.m_userGuid;
            m_connectionId = connection.m_connectionId;
            m_currentState = connection.m_currentState;
            m_ccoState = ccoState;
            m_Users = connection.m_Users;
        }
    }
}
