// Stand-in for GalaSoft MvvmLight (not served by any registry): only the members CydeTro calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalaSoft.MvvmLight.Messaging
{
    /// <summary>Delivers each sent message to every handler registered for exactly that message type.</summary>
    public class Messenger
    {
        public static Messenger Default { get; } = new Messenger();

        readonly List<(object Recipient, Type Type, Delegate Action)> registrations = new List<(object, Type, Delegate)>();

        public void Register<TMessage>(object recipient, Action<TMessage> action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            lock (registrations) registrations.Add((recipient, typeof(TMessage), action));
        }

        public void Send<TMessage>(TMessage message)
        {
            List<Action<TMessage>> targets;
            lock (registrations)
                targets = registrations.Where(r => r.Type == typeof(TMessage)).Select(r => (Action<TMessage>)r.Action).ToList();
            foreach (var action in targets) action(message);
        }

        /// <summary>Removes every handler that the recipient registered.</summary>
        public void Unregister(object recipient)
        {
            lock (registrations) registrations.RemoveAll(r => ReferenceEquals(r.Recipient, recipient));
        }
    }

    /// <summary>A message carrying a notification string and, optionally, its sender.</summary>
    public class NotificationMessage
    {
        public NotificationMessage(string notification) : this(null, notification) { }

        public NotificationMessage(object sender, string notification)
        {
            Sender = sender;
            Notification = notification;
        }

        public object Sender { get; }
        public string Notification { get; }
    }

    /// <summary>A notification message that also carries a content value.</summary>
    public class NotificationMessage<T>
    {
        public NotificationMessage(T content, string notification) : this(null, content, notification) { }

        public NotificationMessage(object sender, T content, string notification)
        {
            Sender = sender;
            Content = content;
            Notification = notification;
        }

        public object Sender { get; }
        public T Content { get; }
        public string Notification { get; }
    }
}
