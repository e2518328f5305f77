using System;
using GalaSoft.MvvmLight.Messaging;

namespace TWS_Models.Messenger
{
    /// <summary>The client's channels: a view model registers for a channel's messages (of a type, for all or for one token, e.g.
    /// a user's guid), and the managers send them through MvvmLight's Messenger.</summary>
    public static class CMessengerManager
    {
        public static CMessengerChannel EVENT_TRACE { get; } = new CMessengerChannel(nameof(EVENT_TRACE));
        public static CMessengerChannel GENERICEVENT_SERVER { get; } = new CMessengerChannel(nameof(GENERICEVENT_SERVER));
        public static CMessengerChannel GENERICEVENT_RULEACTIVATIONEVENT { get; } = new CMessengerChannel(nameof(GENERICEVENT_RULEACTIVATIONEVENT));
        public static CMessengerChannel GENERICEVENT_CALL { get; } = new CMessengerChannel(nameof(GENERICEVENT_CALL));
        public static CMessengerChannel GENERICEVENT_CALLQUEUE { get; } = new CMessengerChannel(nameof(GENERICEVENT_CALLQUEUE));
        public static CMessengerChannel GENERICEVENT_SUPERVISION { get; } = new CMessengerChannel(nameof(GENERICEVENT_SUPERVISION));
        public static CMessengerChannel OPEN_POPUP { get; } = new CMessengerChannel(nameof(OPEN_POPUP));
        public static CMessengerChannel GENERICEVENT_NOTIFICATION { get; } = new CMessengerChannel(nameof(GENERICEVENT_NOTIFICATION));
        public static CMessengerChannel GENERICEVENT_PRESENCE { get; } = new CMessengerChannel(nameof(GENERICEVENT_PRESENCE));
        public static CMessengerChannel PICTURECHANGED { get; } = new CMessengerChannel(nameof(PICTURECHANGED));
        public static CMessengerChannel GENERICEVENT_ADDRESS_IP { get; } = new CMessengerChannel(nameof(GENERICEVENT_ADDRESS_IP));
        public static CMessengerChannel SYNC_MY_UI_EVENT { get; } = new CMessengerChannel(nameof(SYNC_MY_UI_EVENT));
        public static CMessengerChannel PREFERENCECHANGED { get; } = new CMessengerChannel(nameof(PREFERENCECHANGED));
    }

    /// <summary>A channel: its messages go through the Messenger with the channel's name (and the token) as the token.</summary>
    public class CMessengerChannel
    {
        private readonly string m_name;

        public CMessengerChannel(string name)
        {
            m_name = name;
        }

        public void Send<T>(T message, string token = null) => GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(message, Token(token));

        public void Register<T>(object recipient, Action<T> action, string token = null) => GalaSoft.MvvmLight.Messaging.Messenger.Default.Register(recipient, Token(token), action);

        private string Token(string token) => token == null ? m_name : m_name + ":" + token;
    }
}
