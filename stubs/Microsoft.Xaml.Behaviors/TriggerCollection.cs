// Part of a stand-in for Microsoft.Xaml.Behaviors.Wpf (not the real library), written from its callers in this repository.
using System.Collections.Specialized;
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>
    /// The triggers of one element. Being a FreezableCollection set as a property value of the element, it and its triggers
    /// and actions take the element as inheritance context, so their bindings see its DataContext and names.
    /// </summary>
    public class TriggerCollection : FreezableCollection<TriggerBase>
    {
        public TriggerCollection()
        {
            ((INotifyCollectionChanged)this).CollectionChanged += OnCollectionChanged;
        }

        internal DependencyObject AssociatedObject { get; private set; }

        internal void Attach(DependencyObject associatedObject)
        {
            AssociatedObject = associatedObject;
            foreach (var trigger in this)
            {
                trigger.Attach(associatedObject);
            }
        }

        internal void Detach()
        {
            foreach (var trigger in this)
            {
                trigger.Detach();
            }
            AssociatedObject = null;
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (TriggerBase trigger in e.OldItems)
                {
                    trigger.Detach();
                }
            }
            if (e.NewItems != null && AssociatedObject != null)
            {
                foreach (TriggerBase trigger in e.NewItems)
                {
                    trigger.Attach(AssociatedObject);
                }
            }
        }

        protected override Freezable CreateInstanceCore()
        {
            return new TriggerCollection();
        }
    }
}
