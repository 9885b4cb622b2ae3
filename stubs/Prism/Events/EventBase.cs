// Part of a stand-in for the Prism library (not the real Prism), written from its callers in this repository.
// Touches no WPF type: events are delivered synchronously on the publishing thread.
namespace Prism.Events
{
    /// <summary>
    /// Base of the events handed out by IEventAggregator.
    /// </summary>
    public abstract class EventBase
    {
    }
}
