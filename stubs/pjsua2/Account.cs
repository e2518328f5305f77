// Stand-in for pjsip's pjsua2 C# binding (SWIG classes over the native pjsua SIP stack and media engine), namespace pjsip:
// a SIP account of the Endpoint; the application derives from it and overrides the callbacks.
using System;

namespace pjsip
{
    public class Account : IDisposable
    {
        internal int Id = -1;
        internal string IdUri;
        internal string User;
        internal bool Registered;

        /// <summary>Adds the account; with a registrar in the configuration it registers, and onRegState follows.</summary>
        public void create(AccountConfig acc_cfg)
        {
            Endpoint.Required.AddAccount(this, acc_cfg);
        }

        /// <summary>Deletes the account from the library: it is no longer reachable and its calls end.</summary>
        public void shutdown()
        {
            Endpoint.Current?.RemoveAccount(this);
        }

        public virtual void Dispose()
        {
            shutdown();
        }

        public virtual void onRegState(OnRegStateParam prm)
        {
        }

        public virtual void onIncomingCall(OnIncomingCallParam prm)
        {
        }

        public virtual void onIncomingSubscribe(OnIncomingSubscribeParam prm)
        {
        }
    }
}
