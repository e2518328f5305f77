// Stand-in for Unigone's CSTAp3XMLEd3 (the generated classes of CSTA phase III XML, ECMA-323 edition 3), namespace
// CSTAp3XMLEd3.Appl_session: the application session requests (ECMA-354) that open and keep a CSTA XML session.
using Unigone.Asn1RT.Type;

namespace CSTAp3XMLEd3.Appl_session
{
    /// <summary>A list of strings.</summary>
    public class StringList : Asn1SequenceOf<StringList.Elem>
    {
        public class Elem : Asn1StringType
        {
        }

        public void Add(string value)
        {
            Add(new Elem { StringValue = value });
        }
    }

    public class StartApplicationSession : Asn1Type
    {
        public ApplicationInfoType ApplicationInfo { get; set; } = new ApplicationInfoType();

        public RequestedProtocolVersionsType RequestedProtocolVersions { get; set; } = new RequestedProtocolVersionsType();

        public long RequestedSessionDuration { get; set; }

        public class ApplicationInfoType : Asn1Type
        {
            public string ApplicationID { get; set; }

            public ApplicationSpecificInfoType ApplicationSpecificInfo { get; set; } = new ApplicationSpecificInfoType();
        }

        public class ApplicationSpecificInfoType : Asn1Type
        {
            public StringList Elem_list { get; set; } = new StringList();
        }

        public class RequestedProtocolVersionsType : Asn1Type
        {
            public StringList ProtocolVersion_list { get; set; } = new StringList();
        }
    }

    public class ResetApplicationSessionTimer : Asn1Type
    {
        public string SessionID { get; set; }

        public long RequestedSessionDuration { get; set; }
    }
}
