// Stand-in for the SIPSorcery library (namespace SIPSorcery.SIP.App): the answering side of one incoming call. Made by
// SIPUserAgent.AcceptCall, it sends 100 Trying and 180 Ringing at once, then answers (200 with a body, which makes the
// dialogue), redirects (3xx with a Contact) or rejects the INVITE through its UASInviteTransaction.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SIPSorcery.SIP.App
{
    public interface ISIPServerUserAgent
    {
    }

    public class SIPServerUserAgent : ISIPServerUserAgent
    {
        private readonly UASInviteTransaction m_transaction;

        internal SIPServerUserAgent(UASInviteTransaction transaction)
        {
            m_transaction = transaction;
            m_transaction.SendProvisionalResponse(SIPResponse.GetResponse(Invite, SIPResponseStatusCodesEnum.Trying, null));
            m_transaction.SendProvisionalResponse(SIPResponse.GetResponse(Invite, SIPResponseStatusCodesEnum.Ringing, null));
        }

        /// <summary>Raised by Answer with the dialogue the 200 made.</summary>
        public event Action<SIPDialogue> OnDialogueCreated;

        private SIPRequest Invite => m_transaction.Request;

        /// <summary>Answers 200 with the body; returns the dialogue, or null when the INVITE already has its final answer.</summary>
        public SIPDialogue Answer(string contentType, string body, SIPDialogueTransferModesEnum transferMode)
        {
            SIPResponse ok = SIPResponse.GetResponse(Invite, SIPResponseStatusCodesEnum.Ok, null);
            ok.Header.Contact = new List<SIPContactHeader> { new SIPContactHeader(new SIPURI(Invite.Header.To?.ToURI?.User, SIPContactHeader.UnknownHost, null), null) };
            ok.Header.ContentType = contentType;
            ok.Body = body;
            if (!m_transaction.TrySendFinalResponse(ok))
            {
                return null;
            }

            var dialogue = new SIPDialogue(Invite.Header.CallId, m_transaction.LocalTag, Invite.Header.From?.FromTag, Invite.Header.To?.ToURI,
                Invite.Header.From?.FromURI, Invite.Header.Contact.FirstOrDefault()?.ContactURI, 0, Invite.RemoteEndPoint);
            OnDialogueCreated?.Invoke(dialogue);
            return dialogue;
        }

        /// <summary>Answers the INVITE with a redirection (e.g. 302) to the target, with the custom headers ("Name: value").</summary>
        public void Redirect(SIPResponseStatusCodesEnum redirectCode, SIPURI redirectURI, string[] customHeaders)
        {
            SIPResponse redirect = SIPResponse.GetResponse(Invite, redirectCode, null);
            redirect.Header.Contact = new List<SIPContactHeader> { new SIPContactHeader(redirectURI, null) };
            if (customHeaders != null)
            {
                redirect.Header.UnknownHeaders.AddRange(customHeaders);
            }

            m_transaction.SendFinalResponse(redirect);
        }

        /// <summary>Rejects the INVITE with the code (reasonPhrase null: the standard one) and custom headers.</summary>
        public void Reject(SIPResponseStatusCodesEnum failureStatus, string reasonPhrase, string[] customHeaders)
        {
            SIPResponse reject = SIPResponse.GetResponse(Invite, failureStatus, reasonPhrase);
            if (customHeaders != null)
            {
                reject.Header.UnknownHeaders.AddRange(customHeaders);
            }

            m_transaction.SendFinalResponse(reject);
        }
    }
}
