// Stand-in for Unigone's CSTAp3V3 (the generated classes of CSTA phase III, ECMA-285, BER): the call control services' arguments,
// results and operation codes; one namespace per ASN.1 module (CSTAp3V3.CSTA_make_call, CSTAp3V3.CSTA_hold_call ...).
using CSTAp3V3.CSTA_call_connection_identifiers;
using CSTAp3V3.CSTA_device_identifiers;
using CSTAp3V3.Remote_Operations_Information_Objects;
using Unigone.Asn1RT.Type;

namespace CSTAp3V3.CSTA_alternate_call
{
    public class AlternateCallArgument : Asn1Type
    {
        public ConnectionID HeldCall { get; set; } = new ConnectionID();

        public ConnectionID ActiveCall { get; set; } = new ConnectionID();
    }

    public static class alternateCall_object
    {
        public static readonly Code operationCode = Code.OfLocal(1);
    }
}

namespace CSTAp3V3.CSTA_answer_call
{
    public class AnswerCallArgument : Asn1Type
    {
        public ConnectionID CallToBeAnswered { get; set; } = new ConnectionID();
    }

    public static class answerCall_object
    {
        public static readonly Code operationCode = Code.OfLocal(2);
    }
}

namespace CSTAp3V3.CSTA_clear_connection
{
    public class ClearConnectionArgument : Asn1Type
    {
        public ConnectionID ConnectionToBeCleared { get; set; } = new ConnectionID();
    }

    public static class clearConnection_object
    {
        public static readonly Code operationCode = Code.OfLocal(5);
    }
}

namespace CSTAp3V3.CSTA_conference_call
{
    public class ConferenceCallArgument : Asn1Type
    {
        public ConnectionID HeldCall { get; set; } = new ConnectionID();

        public ConnectionID ActiveCall { get; set; } = new ConnectionID();
    }

    public static class conferenceCall_object
    {
        public static readonly Code operationCode = Code.OfLocal(6);
    }
}

namespace CSTAp3V3.CSTA_consultation_call
{
    public class ConsultationCallArgument : Asn1Type
    {
        public ConnectionID ExistingCall { get; set; } = new ConnectionID();

        public DeviceID ConsultedDevice { get; set; } = new DeviceID();

        public int ConsultOptions { get; set; }
    }

    public class ConsultationCallResult : Asn1Type
    {
        public ConnectionID InitiatedCall { get; set; } = new ConnectionID();
    }

    public static class consultationCall_object
    {
        public static readonly Code operationCode = Code.OfLocal(7);
    }
}

namespace CSTAp3V3.CSTA_deflect_call
{
    public class DeflectCallArgument : Asn1Type
    {
        public ConnectionID CallToBeDiverted { get; set; } = new ConnectionID();

        public DeviceID NewDestination { get; set; } = new DeviceID();
    }

    public static class deflectCall_object
    {
        public static readonly Code operationCode = Code.OfLocal(8);
    }
}

namespace CSTAp3V3.CSTA_directed_pickup_call
{
    public class DirectedPickupCallArgument : Asn1Type
    {
        public ConnectionID CallToBePickedUp { get; set; } = new ConnectionID();

        public DeviceID RequestingDevice { get; set; } = new DeviceID();
    }

    public static class directedPickupCall_object
    {
        public static readonly Code operationCode = Code.OfLocal(19);
    }
}

namespace CSTAp3V3.CSTA_generate_digits
{
    public class GenerateDigitsArgument : Asn1Type
    {
        public ConnectionID ConnectionToSendDigits { get; set; } = new ConnectionID();

        public string CharactersToSend { get; set; }
    }

    public static class generateDigits_object
    {
        public static readonly Code operationCode = Code.OfLocal(232);
    }
}

namespace CSTAp3V3.CSTA_hold_call
{
    public class HoldCallArgument : Asn1Type
    {
        public ConnectionID CallToBeHeld { get; set; } = new ConnectionID();
    }

    public static class holdCall_object
    {
        public static readonly Code operationCode = Code.OfLocal(9);
    }
}

namespace CSTAp3V3.CSTA_make_call
{
    public class MakeCallArgument : Asn1Type
    {
        public DeviceID CallingDevice { get; set; } = new DeviceID();

        public DeviceID CalledDirectoryNumber { get; set; } = new DeviceID();

        public int AutoOriginate { get; set; }
    }

    /// <summary>MakeCallResult ::= SEQUENCE { callingDevice ConnectionID, ... }.</summary>
    public class MakeCallResult : Asn1Type
    {
        /// <summary>
        /// Only callingDevice is present here. The ECMA-285 MakeCallResult sequence also has
        /// optional fields after it, such as extensions, and this stub has no members for them.
        /// </summary>
        public ConnectionID CallingDevice { get; set; } = new ConnectionID();
    }

    public static class makeCall_object
    {
        public static readonly Code operationCode = Code.OfLocal(10);
    }
}

namespace CSTAp3V3.CSTA_reconnect_call
{
    public class ReconnectCallArgument : Asn1Type
    {
        public ConnectionID HeldCall { get; set; } = new ConnectionID();

        public ConnectionID ActiveCall { get; set; } = new ConnectionID();
    }

    public static class reconnectCall_object
    {
        public static readonly Code operationCode = Code.OfLocal(13);
    }
}

namespace CSTAp3V3.CSTA_retrieve_call
{
    public class RetrieveCallArgument : Asn1Type
    {
        public ConnectionID CallToBeRetrieved { get; set; } = new ConnectionID();
    }

    public static class retrieveCall_object
    {
        public static readonly Code operationCode = Code.OfLocal(14);
    }
}

namespace CSTAp3V3.CSTA_single_step_transfer
{
    public class SingleStepTransArgument : Asn1Type
    {
        public ConnectionID ActiveCall { get; set; } = new ConnectionID();

        public DeviceID TransferredTo { get; set; } = new DeviceID();
    }

    public static class singleStepTrans_object
    {
        public static readonly Code operationCode = Code.OfLocal(50);
    }
}

namespace CSTAp3V3.CSTA_transfer_call
{
    public class TransferCallArgument : Asn1Type
    {
        public ConnectionID HeldCall { get; set; } = new ConnectionID();

        public ConnectionID ActiveCall { get; set; } = new ConnectionID();
    }

    public static class transferCall_object
    {
        public static readonly Code operationCode = Code.OfLocal(16);
    }
}

