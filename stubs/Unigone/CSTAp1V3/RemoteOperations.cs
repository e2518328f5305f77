// Stand-in for Unigone's CSTAp1V3 (the generated classes of CSTA phase I, ECMA-180), namespaces CSTAp1V3, Remote_Operations_Information_Objects,
// Remote_Operations_Generic_ROS_PDUs and ACSE_1: the codec factory, the ROS PDU (invoke, result, error, reject) and the operation codes.
using Unigone.Asn1RT;
using Unigone.Asn1RT.Type;

namespace CSTAp1V3
{
    public static class CSTAp1Factory
    {
        public static IEncoder CreateEncoder() => new BerEncoder();

        public static IDecoder CreateDecoder() => new BerDecoder();
    }
}

namespace CSTAp1V3.Remote_Operations_Information_Objects
{
    /// <summary>Code ::= CHOICE { local INTEGER, global OBJECT IDENTIFIER }: the local alternative (the only one CSTA uses).</summary>
    public class Code : Asn1Type
    {
        public Asn1IntegerType LocalValue { get; set; } = new Asn1IntegerType();

        [NotEncoded]
        public long Local { get { return LocalValue.Value; } set { LocalValue.Value = value; } }

        public bool IsLocal() { return !LocalValue.IsEmpty(); }
    }
}

namespace CSTAp1V3.Remote_Operations_Generic_ROS_PDUs
{
    using CSTAp1V3.Remote_Operations_Information_Objects;

    /// <summary>InvokeId ::= CHOICE { present INTEGER, absent NULL }.</summary>
    public class InvokeId : Asn1Type
    {
        /// <summary>
        /// Only the present alternative has a member here. The absent NULL alternative of the
        /// InvokeId CHOICE in X.880 has none, so this stub cannot mark an invoke id as absent.
        /// </summary>
        public Asn1IntegerType PresentValue { get; set; } = new Asn1IntegerType();

        [NotEncoded]
        public long Present { get { return PresentValue.Value; } set { PresentValue.Value = value; } }
    }

    public class Invoke : Asn1Type
    {
        public InvokeId InvokeId { get; set; } = new InvokeId();

        public Code Opcode { get; set; } = new Code();

        /// <summary>The operation's argument (an object of the operation's argument class).</summary>
        public Asn1Type Argument { get; set; }
    }

    public class ReturnResult : Asn1Type
    {
        public class _result : Asn1Type
        {
            public Code Opcode { get; set; } = new Code();

            /// <summary>The operation's result (an object of the operation's result class).</summary>
            public Asn1Type Result { get; set; }
        }

        public InvokeId InvokeId { get; set; } = new InvokeId();

        public _result Result { get; set; } = new _result();

        public bool HasResult() { return !Result.IsEmpty(); }
    }

    public class ReturnError : Asn1Type
    {
        public InvokeId InvokeId { get; set; } = new InvokeId();

        public Code Errcode { get; set; } = new Code();
    }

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

namespace CSTAp1V3.ACSE_1
{
    /// <summary>ACSE-apdu ::= CHOICE { aarq, aare, rlrq, rlre, abrt }: the association PDUs (the CSTA phase I link uses none of their fields).</summary>
    public class ACSE_apdu : Asn1Type
    {
    }
}
