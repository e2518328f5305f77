namespace Telvirex.TWS.GenericClass
{
    /// <summary>The queue's connection of a queued call: the queue's number, the connection, the caller and who redirected the call.</summary>
    public class CGenericQueueConnection
    {
        public string m_deviceNumber;
        public string m_connectionId;
        /// <summary>The caller (the connection's first party).</summary>
        public CGenericUser m_Users;
        public CGenericUser genericLastRedirectedUser;

        public CGenericQueueConnection()
        {
        }

        public CGenericQueueConnection(ref CGenericConnection connection)
        {
            m_deviceNumber = connection.m_deviceNumber;
            m_connectionId = connection.m_connectionId;
            m_Users = connection.m_Users != null && connection.m_Users.Length > 0 ? connection.m_Users[0] : null;
            genericLastRedirectedUser = connection.genericLastRedirectedUser;
        }
    }
}
