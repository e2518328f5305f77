// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip: one credential an account answers authentication challenges with.
namespace pjsip
{
    public class AuthCredInfo
    {
        public AuthCredInfo(string scheme, string realm, string user_name, int data_type, string data)
        {
            this.scheme = scheme;
            this.realm = realm;
            username = user_name;
            dataType = data_type;
            this.data = data;
        }

        public string scheme { get; set; }

        public string realm { get; set; }

        public string username { get; set; }

        public int dataType { get; set; }

        public string data { get; set; }
    }
}
