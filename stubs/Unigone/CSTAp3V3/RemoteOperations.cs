// Stand-in for Unigone's CSTAp3V3 (the generated classes of CSTA phase III, ECMA-285, BER), namespaces CSTAp3V3 (the codec factory),
// CSTAp3V3.Remote_Operations_Generic_ROS_PDUs and CSTAp3V3.Remote_Operations_Information_Objects: the ROS PDU and operation codes.
using Unigone.Asn1RT;
using Unigone.Asn1RT.Type;

namespace CSTAp3V3
{
    public static class CSTAp3Factory
    {
        public static IEncoder CreateEncoder() => new BerEncoder();

        public static IDecoder CreateDecoder() => new BerDecoder();
    }
}

namespace CSTAp3V3.Remote_Operations_Information_Objects
{
    /// <summary>Code ::= CHOICE { local INTEGER, global OBJECT IDENTIFIER }.</summary>
    public class Code : Asn1Type
    {
        /// <summary>null when the code is not local.</summary>
        public long? Local { get; set; }

        public Asn1ObjectIdentifierType Global { get; set; } = new Asn1ObjectIdentifierType();

        public bool IsLocal() { return Local != null; }

        /// <summary>The local code of an operation (the value of an xxx_object.operationCode).</summary>
        internal static Code OfLocal(long value)
        {
            return new Code { Local = value };
        }
    }
}

namespace CSTAp3V3.Remote_Operations_Generic_ROS_PDUs
{
    using CSTAp3V3.Remote_Operations_Information_Objects;

    /// <summary>InvokeId ::= CHOICE { present INTEGER, absent NULL }.</summary>
    public class InvokeId : Asn1Type
    {
        /// <summary>null when absent.</summary>
        public long? Present { get; set; }
    }

    public class Invoke : Asn1Type
    {
        public InvokeId InvokeId { get; set; } = new InvokeId();

        public Code Opcode { get; set; } = new Code();

        /// <summary>The operation's argument (the service's argument class).</summary>
        public Asn1Type Argument { get; set; }
    }

    public class ReturnResult : Asn1Type
    {
        public class _result : Asn1Type
        {
            public Code Opcode { get; set; } = new Code();

            /// <summary>The operation's result (the service's result class).</summary>
            public Asn1Type Result { get; set; }
        }

        public InvokeId InvokeId { get; set; } = new InvokeId();

        public _result Result { get; set; } = new _result();

        public bool HasResult()
        {
            return !Result.IsEmpty();
        }
    }

    public class ReturnError : Asn1Type
    {
        public InvokeId InvokeId { get; set; } = new InvokeId();

        public Code Errcode { get; set; } = new Code();

        public Asn1Type Parameter { get; set; }
    }

    /// <summary>
    /// Carries only the invoke id in this stub; an X.880 Reject also holds the problem that caused
    /// the rejection.
    /// </summary>
    public class Reject : Asn1Type
    {
        public InvokeId InvokeId { get; set; } = new InvokeId();
    }

    /// <summary>ROS ::= CHOICE { invoke, returnResult, returnError, reject }.</summary>
    public class ROS : Asn1Type
    {
        public Invoke Invoke { get; set; } = new Invoke();

        public ReturnResult ReturnResult { get; set; } = new ReturnResult();

        public ReturnError ReturnError { get; set; } = new ReturnError();

        public Reject Reject { get; set; } = new Reject();

        public bool IsInvoke() { return !Invoke.IsEmpty(); }

        public bool IsReturnResult() { return !ReturnResult.IsEmpty(); }

        public bool IsReturnError() { return !ReturnError.IsEmpty(); }

        public bool IsReject() { return !Reject.IsEmpty(); }
    }
}
