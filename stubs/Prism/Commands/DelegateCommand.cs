// Part of a stand-in for the Prism library (not the real Prism), written from its callers in this repository.
// Touches no WPF type (ICommand lives in System.ObjectModel), so commands run without WPF.
using System;
using System.Windows.Input;

namespace Prism.Commands
{
    /// <summary>
    /// An ICommand calling a delegate with the command parameter converted to T.
    /// </summary>
    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> _executeMethod;

        public DelegateCommand(Action<T> executeMethod)
        {
            _executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
        }

        // Required by ICommand; these commands can always run.
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        // XAML hands over strings for literal parameters, e.g. CommandParameter="1".
        public void Execute(object parameter)
        {
            _executeMethod(ParameterValue.Convert<T>(parameter));
        }
    }
}
