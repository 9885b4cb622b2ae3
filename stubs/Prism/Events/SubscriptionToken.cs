// Part of a stand-in for the Prism library (not the real Prism), written from its callers in this repository.
using System;

namespace Prism.Events
{
    /// <summary>
    /// Identifies one subscription; disposing it unsubscribes.
    /// </summary>
    public sealed class SubscriptionToken : IDisposable
    {
        private Action<SubscriptionToken> _unsubscribe;

        internal SubscriptionToken(Action<SubscriptionToken> unsubscribe)
        {
            _unsubscribe = unsubscribe;
        }

        public void Dispose()
        {
            _unsubscribe?.Invoke(this);
            _unsubscribe = null;
        }
    }
}
