// Part of a stand-in for Microsoft.Xaml.Behaviors.Wpf (not the real library), written from its callers in this repository.
using System.Windows;
using System.Windows.Input;

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>
    /// Executes Command (when it can execute) with CommandParameter; when no CommandParameter is set and
    /// PassEventArgsToCommand is true, with the event's arguments instead.
    /// </summary>
    public class InvokeCommandAction : TriggerAction
    {
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(InvokeCommandAction), new PropertyMetadata(null));

        public static readonly DependencyProperty CommandParameterProperty =
            DependencyProperty.Register(nameof(CommandParameter), typeof(object), typeof(InvokeCommandAction), new PropertyMetadata(null));

        public static readonly DependencyProperty PassEventArgsToCommandProperty =
            DependencyProperty.Register(nameof(PassEventArgsToCommand), typeof(bool), typeof(InvokeCommandAction), new PropertyMetadata(false));

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public bool PassEventArgsToCommand
        {
            get { return (bool)GetValue(PassEventArgsToCommandProperty); }
            set { SetValue(PassEventArgsToCommandProperty, value); }
        }

        protected internal override void Invoke(object parameter)
        {
            var command = Command;
            if (command == null)
            {
                return;
            }
            object commandParameter;
            // A CommandParameter that has been set, even to null or through a binding that yields
            // null, is always passed and the event's arguments are not; the
            // Microsoft.Xaml.Behaviors class instead passes the event's arguments whenever the
            // parameter is null.
            if (ReadLocalValue(CommandParameterProperty) != DependencyProperty.UnsetValue)
            {
                commandParameter = CommandParameter;
            }
            else
            {
                commandParameter = PassEventArgsToCommand ? parameter : null;
            }
            if (command.CanExecute(commandParameter))
            {
                command.Execute(commandParameter);
            }
        }

        protected override Freezable CreateInstanceCore()
        {
            return new InvokeCommandAction();
        }
    }
}
