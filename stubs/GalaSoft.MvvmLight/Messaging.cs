// Stand-in for GalaSoft.MvvmLight.Messaging (MvvmLight's Messenger), which no registry serves for this target: a recipient
// registers an action for a message type and a token; Send calls the actions registered for the message's type and token.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalaSoft.MvvmLight.Messaging
{
    public class Messenger
    {
        public static Messenger Default { get; } = new Messenger();

        private readonly List<(object Recipient, Type Type, object Token, Delegate Action)> m_registrations = new List<(object, Type, object, Delegate)>();

        public void Register<TMessage>(object recipient, object token, Action<TMessage> action)
        {
            lock (m_registrations) m_registrations.Add((recipient, typeof(TMessage), token, action));
        }

        public void Unregister(object recipient)
        {
            lock (m_registrations) m_registrations.RemoveAll(r => r.Recipient == recipient);
        }

        public void Send<TMessage>(TMessage message, object token)
        {
            Delegate[] actions;
            lock (m_registrations)
                actions = m_registrations.Where(r => r.Type == typeof(TMessage) && Equals(r.Token, token)).Select(r => r.Action).ToArray();
            foreach (Action<TMessage> action in actions)
                action(message);
        }
    }
}
