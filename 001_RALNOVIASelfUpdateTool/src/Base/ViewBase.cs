/*
 * Base view model with window commands that take the target Window as their command parameter:
 * minimize, close, and a maximize toggle. Each getter builds a new DelegateCommand every time it
 * is read.
 */
using Prism.Commands;
using Prism.Mvvm;
using System.Windows;
using System.Windows.Input;

namespace RALNOVIA.SelfUpdateTool.Base
{
    internal class ViewBase : BindableBase
    {
        public ICommand MinWindowCommand
        {
            get
            {
                return new DelegateCommand<object>(o => { ((Window)o).WindowState = WindowState.Minimized; });
            }
        }
        public ICommand CloseWindowCommand
        {
            get
            {
                return new DelegateCommand<object>(o => { ((Window)o).Close(); });
            }
        }
        public ICommand MaxWindowCommand
        {
            get
            {
                return new DelegateCommand<object>(OnMaxWindow);
            }
        }

        /// <summary>
        /// Toggles between Maximized and Normal. A parameter that is not a Window is ignored,
        /// whereas the minimize and close commands cast the parameter without checking.
        /// </summary>
        private void OnMaxWindow(object obj)
        {
            if (obj is Window window)
            {
                if (window.WindowState == WindowState.Maximized)
                {
                    window.WindowState = WindowState.Normal;
                }
                else
                {
                    window.WindowState = WindowState.Maximized;
                }
            }
        }
    }
}
