// Part of a stand-in for the Prism library (not the real Prism), written from its callers in this repository.
// Touches no WPF type: events are delivered synchronously on the publishing thread.
using System;
using System.Collections.Generic;

namespace Prism.Events
{
    /// <summary>
    /// An event with a payload of type TPayload. Subscribers are held for the event's lifetime.
    /// </summary>
    public class PubSubEvent<TPayload> : EventBase
    {
        private readonly List<Action<TPayload>> _subscriptions = new();
        private readonly object _lock = new();

        public void Subscribe(Action<TPayload> action)
        {
            lock (_lock)
            {
                _subscriptions.Add(action ?? throw new ArgumentNullException(nameof(action)));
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
                actions = _subscriptions.ToArray();
            }
            foreach (var action in actions)
            {
                action(payload);
            }
        }
    }
}
