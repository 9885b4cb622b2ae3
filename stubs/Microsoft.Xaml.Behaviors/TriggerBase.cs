// Part of a stand-in for Microsoft.Xaml.Behaviors.Wpf (not the real library), written from its callers in this repository.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Animation;

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>
    /// A trigger attached to an element; when it fires, it invokes its actions (the XAML content).
    /// </summary>
    [ContentProperty("Actions")]
    public abstract class TriggerBase : Animatable
    {
        // Registered under another name than "Actions", so XAML adds to the collection the Actions getter creates.
        private static readonly DependencyProperty ActionsProperty =
            DependencyProperty.Register("ShadowActions", typeof(TriggerActionCollection), typeof(TriggerBase),
                new PropertyMetadata(null));

        public TriggerActionCollection Actions
        {
            get
            {
                var actions = (TriggerActionCollection)GetValue(ActionsProperty);
                if (actions == null)
                {
                    actions = new TriggerActionCollection();
                    SetValue(ActionsProperty, actions);
                }
                return actions;
            }
        }

        internal DependencyObject AssociatedObject { get; private set; }

        internal void Attach(DependencyObject associatedObject)
        {
            if (ReferenceEquals(AssociatedObject, associatedObject))
            {
                return;
            }
            Detach();
            AssociatedObject = associatedObject;
            OnAttached();
        }

        internal void Detach()
        {
            if (AssociatedObject != null)
            {
                OnDetaching();
                AssociatedObject = null;
            }
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }

        /// <summary>Invokes every action with the parameter (for an EventTrigger, the event's arguments).</summary>
        protected void InvokeActions(object parameter)
        {
            foreach (var action in Actions)
            {
                action.Invoke(parameter);
            }
        }
    }
}
