// Part of a stand-in for Microsoft.Xaml.Behaviors.Wpf (not the real library), written from its callers in this repository.
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>
    /// Holds the attached property Interaction.Triggers. XAML adds to the collection returned by GetTriggers, which creates it
    /// on first use and attaches it to the element.
    /// </summary>
    public static class Interaction
    {
        // Registered under another name than "Triggers", so XAML goes through GetTriggers (which creates the collection)
        // instead of setting the property itself.
        public static readonly DependencyProperty TriggersProperty =
            DependencyProperty.RegisterAttached("ShadowTriggers", typeof(TriggerCollection), typeof(Interaction),
                new PropertyMetadata(null, OnTriggersChanged));

        public static TriggerCollection GetTriggers(DependencyObject obj)
        {
            var triggers = (TriggerCollection)obj.GetValue(TriggersProperty);
            if (triggers == null)
            {
                triggers = new TriggerCollection();
                obj.SetValue(TriggersProperty, triggers);
            }
            return triggers;
        }

        private static void OnTriggersChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (e.OldValue as TriggerCollection)?.Detach();
            (e.NewValue as TriggerCollection)?.Attach(d);
        }
    }
}
