// Part of a stand-in for Microsoft.Xaml.Behaviors.Wpf (not the real library), written from its callers in this repository.
using System;
using System.Reflection;
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>
    /// Fires when the associated element raises the event named EventName (any CLR event, routed events included,
    /// e.g. Loaded or a Window's Closing), invoking its actions with the event's arguments.
    /// </summary>
    public class EventTrigger : TriggerBase
    {
        public static readonly DependencyProperty EventNameProperty =
            DependencyProperty.Register(nameof(EventName), typeof(string), typeof(EventTrigger),
                new PropertyMetadata(null, OnEventNameChanged));

        private static readonly MethodInfo HandlerMethod =
            typeof(EventTrigger).GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance);

        private EventInfo _event;
        private Delegate _handler;

        public string EventName
        {
            get { return (string)GetValue(EventNameProperty); }
            set { SetValue(EventNameProperty, value); }
        }

        private static void OnEventNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var trigger = (EventTrigger)d;
            if (trigger.AssociatedObject != null)
            {
                trigger.Unsubscribe();
                trigger.Subscribe();
            }
        }

        protected override void OnAttached()
        {
            Subscribe();
        }

        protected override void OnDetaching()
        {
            Unsubscribe();
        }

        private void Subscribe()
        {
            if (string.IsNullOrEmpty(EventName))
            {
                return;
            }
            var source = AssociatedObject;
            _event = source.GetType().GetEvent(EventName, BindingFlags.Public | BindingFlags.Instance);
            if (_event == null)
            {
                throw new ArgumentException($"{source.GetType().Name} has no event named {EventName}.");
            }
            // Every event handler of the form (object sender, XxxEventArgs e) accepts OnEvent(object, EventArgs).
            _handler = Delegate.CreateDelegate(_event.EventHandlerType, this, HandlerMethod);
            _event.AddEventHandler(source, _handler);
        }

        private void Unsubscribe()
        {
            if (_event != null && _handler != null && AssociatedObject != null)
            {
                _event.RemoveEventHandler(AssociatedObject, _handler);
            }
            _event = null;
            _handler = null;
        }

        private void OnEvent(object sender, EventArgs e)
        {
            InvokeActions(e);
        }

        protected override Freezable CreateInstanceCore()
        {
            return new EventTrigger();
        }
    }
}
