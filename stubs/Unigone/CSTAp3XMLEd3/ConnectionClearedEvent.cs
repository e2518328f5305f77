// Stand-in for Unigone's CSTAp3XMLEd3 (the generated classes of CSTA phase III XML, ECMA-323 edition 3), namespace CSTAp3XMLEd3.Ed3: the Connection Cleared event (a device left a call).
namespace CSTAp3XMLEd3.Ed3
{
    public class ConnectionClearedEvent
    {
        public string MonitorCrossRefID { get; set; }

        public ConnectionID DroppedConnection { get; set; } = new ConnectionID();

        public SubjectDeviceID ReleasingDevice { get; set; } = new SubjectDeviceID();

        public int LocalConnectionInfo { get; set; }

        public int Cause { get; set; }
    }
}
