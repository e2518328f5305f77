// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip:
// a call; the application derives from it and overrides the callbacks. Call(acc) makes a new outgoing call object,
// Call(acc, callId) binds the incoming call that onIncomingCall announced.
using System;

namespace pjsip
{
    public class Call : IDisposable
    {
        internal readonly Account Account;
        internal CallSlot Slot;

        public Call(Account acc, int call_id = -1)
        {
            Account = acc;
            if (call_id >= 0)
            {
                Slot = Endpoint.Required.Attach(this, call_id);
            }
        }

        /// <summary>The call's id, -1 before makeCall.</summary>
        public int getId()
        {
            return Slot?.Id ?? -1;
        }

        public CallInfo getInfo()
        {
            return RequireSlot().Info();
        }

        public void makeCall(string dst_uri, CallOpParam prm)
        {
            Endpoint.Required.MakeCall(this, dst_uri, null);
        }

        public void answer(CallOpParam prm)
        {
            Endpoint.Required.Answer(RequireSlot(), prm.statusCode);
        }

        public void hangup(CallOpParam prm)
        {
            Endpoint.Required.Hangup(RequireSlot(), prm.statusCode);
        }

        /// <summary>Transfers the call: the remote party is asked to call dest (REFER).</summary>
        public void xfer(string dest, CallOpParam prm)
        {
            Endpoint.Required.Xfer(RequireSlot(), dest);
        }

        /// <summary>Sends DTMF digits to the remote party (RFC 2833).</summary>
        public void dialDtmf(string digits)
        {
            Endpoint.Required.DialDtmf(RequireSlot(), digits);
        }

        /// <summary>The call's audio in the conference bridge; it exists only while the call's media is active.</summary>
        public AudioMedia getAudioMedia(int med_idx)
        {
            var slot = RequireSlot();
            lock (slot)
            {
                if (!slot.MediaActive)
                {
                    throw new InvalidOperationException("pjsua2: the call has no active audio media");
                }

                return slot.Media;
            }
        }

        /// <summary>Releases the call object; a call still going is hung up.</summary>
        public virtual void Dispose()
        {
            Endpoint.Current?.Detach(this);
        }

        public virtual void onCallState(OnCallStateParam prm)
        {
        }

        public virtual void onCallMediaState(OnCallMediaStateParam prm)
        {
        }

        public virtual void onDtmfDigit(OnDtmfDigitParam prm)
        {
        }

        public virtual void onCallTransferStatus(OnCallTransferStatusParam prm)
        {
        }

        public virtual void onCallRxOffer(OnCallRxOfferParam prm)
        {
        }

        private CallSlot RequireSlot()
        {
            return Slot ?? throw new InvalidOperationException("pjsua2: the call is not made");
        }
    }
}
