// Part of a stand-in for the Prism library (not the real Prism), written from its callers in this repository.
// Touches no WPF type: events are delivered synchronously on the publishing thread.
using System;
using System.Collections.Generic;

namespace Prism.Events
{
    /// <summary>
    /// An event with a payload of type TPayload. Subscribers are held until they unsubscribe.
    /// </summary>
    public class PubSubEvent<TPayload> : EventBase
    {
        private readonly List<(SubscriptionToken Token, Action<TPayload> Action)> _subscriptions = new();
        private readonly object _lock = new();

        public SubscriptionToken Subscribe(Action<TPayload> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }
            var token = new SubscriptionToken(Unsubscribe);
            lock (_lock)
            {
                _subscriptions.Add((token, action));
            }
            return token;
        }

        public void Unsubscribe(SubscriptionToken token)
        {
            lock (_lock)
            {
                _subscriptions.RemoveAll(s => s.Token == token);
            }
        }

        public void Unsubscribe(Action<TPayload> subscriber)
        {
            lock (_lock)
            {
                int index = _subscriptions.FindIndex(s => s.Action == subscriber);
                if (index >= 0)
                {
                    _subscriptions.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Calls every subscriber, in the order they subscribed, on the calling thread.
        /// </summary>
        public void Publish(TPayload payload)
        {
            Action<TPayload>[] actions;
            lock (_lock)
            {
                actions = _subscriptions.ConvertAll(s => s.Action).ToArray();
            }
            foreach (var action in actions)
            {
                action(payload);
            }
        }
    }
}
