using System.Collections.Generic;
using Telvirex.TWS.GenericClass;

namespace Telvirex.TWS.Server.CTI
{
    public partial class Device : CGenericDevice, IDevice
    {
        /// <summary>Placeholders of the phone URIs: the link's user and password, the phone's HTTP address, the device's number.</summary>
        private const string URI_USERNAME_TAG = "%USER%";
        private const string URI_PASSWORD_TAG = "%PASSWORD%";
        private const string URI_ADDRESS_TAG = "%PHONE%";
        private const string URI_DEVICE_TAG = "%TELNUMBER%";

        /// <summary>The URIs that end the call of a Yealink phone (before and from firmware v71) and of an Android phone.</summary>
        private const string CSTA_YLK_CLEAR_URI = "http://%USER%:%PASSWORD%@%PHONE%/servlet?key=CALLEND";
        private const string CSTA_YLK_CLEAR_URI_V71 = "http://%USER%:%PASSWORD%@%PHONE%/cgi-bin/ConfigManApp.com?key=CALLEND";
        private const string CSTA_ANDROID_CLEAR_URI = "cstarequest.android://%PHONE%/usercommand?username=%USER%&password=%PASSWORD%&command=clear-call&localdevice=%TELNUMBER%";

        /// <summary>The message event that asks the device's client to send an HTTP request to its phone.</summary>
        private const string HTTP_REQUEST_EVENT_TYPE = "IP-Phone";
        private const string HTTP_REQUEST_EVENT_NAME = "Tx-PDU";

        /// <summary>The trace lines of the conference and failed events, and the call id of "no call" (252).</summary>
        private static readonly Dictionary<int, string> names = new Dictionary<int, string>
        {
            { 252, TWS_Constants.Constants.NO_CONNECTION },
            { 1341, "Device {0}: CSTAp1 conferencedEvent primary call {1} secondary call {2}" },
            { 1347, "Device {0}: CSTAp1 conferencedEvent no primary connection {1}" },
            { 1349, "Device {0}: CSTAp1 conferencedEvent no secondary connection {1}" },
            { 1553, "Device {0}: CSTAp2 conferencedEvent primary call {1} secondary call {2}" },
            { 1587, "Device {0}: CSTAp2 conferencedEvent no primary connection {1}" },
            { 1625, "Device {0}: CSTAp2 conferencedEvent no secondary connection {1}" },
            { 1764, "Device {0}: CSTAp3 conferencedEvent primary call {1} secondary call {2}" },
            { 1889, "Device {0}: CSTAp1 failedEvent call {1}" },
            { 1974, "Device {0}: CSTAp1 failedEvent no connection {1}" },
            { 2072, "Device {0}: CSTAp2 failedEvent call {1}" },
            { 2160, "Device {0}: CSTAp2 failedEvent no connection {1}" },
            { 2267, "Device {0}: CSTAp3 failedEvent call {1}" },
        };
    }
}
