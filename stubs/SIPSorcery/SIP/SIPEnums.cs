// Stand-in for the SIPSorcery library (namespace SIPSorcery.SIP): the SIP methods, response codes, URI schemes, call
// directions and dialogue transfer modes that its callers name.
namespace SIPSorcery.SIP
{
    /// <summary>SIP request methods; a method the stand-in does not know is parsed as UNKNOWN (its name is kept).</summary>
    public enum SIPMethodsEnum
    {
        UNKNOWN,
        INVITE,
        ACK,
        CANCEL,
        BYE,
        REGISTER,
        OPTIONS,
        NOTIFY,
        REFER,
        MESSAGE,
        INFO,
    }

    /// <summary>SIP response codes the callers and the stand-in send; any other received code is kept as its number.</summary>
    public enum SIPResponseStatusCodesEnum
    {
        Trying = 100,
        Ringing = 180,
        Ok = 200,
        MovedTemporarily = 302,
        MethodNotAllowed = 405,
        BusyHere = 486,
        RequestTerminated = 487,
    }

    public enum SIPSchemesEnum
    {
        sip,
        sips,
    }

    public enum SIPCallDirection
    {
        In,
        Out,
    }

    /// <summary>How a dialogue treats REFERs it receives; Default: they go to the application like any in-dialogue request.</summary>
    public enum SIPDialogueTransferModesEnum
    {
        Default,
    }
}
