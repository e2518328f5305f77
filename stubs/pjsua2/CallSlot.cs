// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip:
// one call of the stand-in's SIP stack (pjsua's call slot): its dialog, its state and its media, whether or not a Call object is bound to it.
namespace pjsip
{
    internal class CallSlot
    {
        internal int Id;
        internal Account Account;
        internal Call Call;
        internal bool Incoming;
        internal CallSlot Peer;

        /// <summary>The state the stack is in (changed under the endpoint's lock).</summary>
        internal pjsip_inv_state State;

        /// <summary>The call that asked, by REFER, for this call to be made; it hears how this call goes.</summary>
        internal CallSlot Transferor;

        internal string SipCallId;
        internal string CallerUri;
        internal string CallerTag;
        internal string CalleeUri;
        internal string CalleeTag;
        internal string RemoteContact;
        internal CallAudioMedia Media;

        // What getInfo reports: set on the callback thread as each callback is delivered (locked on the slot).
        internal pjsip_inv_state InfoState;
        internal bool MediaActive;

        internal CallInfo Info()
        {
            lock (this)
            {
                var info = new CallInfo { id = Id, accId = Account.Id, state = InfoState, remoteContact = RemoteContact };
                // Lists only an active audio media; pjsua2 lists every media of the call, inactive
                // ones too.
                if (MediaActive)
                {
                    info.media.Add(new CallMediaInfo { type = pjmedia_type.PJMEDIA_TYPE_AUDIO, status = pjsua_call_media_status.PJSUA_CALL_MEDIA_ACTIVE });
                }

                return info;
            }
        }
    }
}
