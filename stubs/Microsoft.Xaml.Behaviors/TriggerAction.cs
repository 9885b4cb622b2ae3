// Part of a stand-in for Microsoft.Xaml.Behaviors.Wpf (not the real library), written from its callers in this repository.
using System.Windows;
using System.Windows.Media.Animation;

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>
    /// Something a trigger does when it fires.
    /// </summary>
    public abstract class TriggerAction : Animatable
    {
        /// <summary>Called by the trigger; the parameter is the event's arguments for an EventTrigger.</summary>
        protected internal abstract void Invoke(object parameter);
    }

    /// <summary>
    /// The actions of one trigger; items share the trigger's inheritance context.
    /// </summary>
    public class TriggerActionCollection : FreezableCollection<TriggerAction>
    {
        protected override Freezable CreateInstanceCore()
        {
            return new TriggerActionCollection();
        }
    }
}
