/*
 * Prism pub/sub events carrying a bool: M3 updating state and device connection.
 */
using Prism.Events;
using RALNOVIA.UpdateAssistant.Base;

namespace RALNOVIA.UpdateAssistant.Base.Events
{
    public class M3DeviceUpdatingEvent : PubSubEvent<bool> { };
    public class DeviceConnectEvent : PubSubEvent<bool> { };
}
