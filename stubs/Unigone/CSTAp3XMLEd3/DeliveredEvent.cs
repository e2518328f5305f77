// Stand-in for Unigone's CSTAp3XMLEd3 (the generated classes of CSTA phase III XML, ECMA-323 edition 3), namespace CSTAp3XMLEd3.Ed3: the Delivered event (a call alerts a device).
namespace CSTAp3XMLEd3.Ed3
{
    public class DeliveredEvent
    {
        public string MonitorCrossRefID { get; set; }

        public ConnectionID Connection { get; set; } = new ConnectionID();

        public SubjectDeviceID AlertingDevice { get; set; } = new SubjectDeviceID();

        public CallingDeviceID CallingDevice { get; set; } = new CallingDeviceID();

        public CalledDeviceID CalledDevice { get; set; } = new CalledDeviceID();

        public RedirectionDeviceID LastRedirectionDevice { get; set; } = new RedirectionDeviceID();

        public int LocalConnectionInfo { get; set; }

        public int Cause { get; set; }
    }
}
