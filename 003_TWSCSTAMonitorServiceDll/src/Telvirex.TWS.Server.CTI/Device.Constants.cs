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

        /// <summary>Stand-in for the obfuscator's hidden strings that the device names by index (trace lines, the call id of "no
        /// call"): they are not in the project and are not recovered; every index gives the same placeholder.</summary>
        private static readonly HiddenNames names = new HiddenNames();

        private sealed class HiddenNames
        {
            public string this[int index] => "hidden";
        }
    }
}
