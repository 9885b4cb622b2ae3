/*
 * Base view model over Prism's BindableBase that gives windows minimize, close and maximize-toggle
 * commands, each taking the Window itself as its parameter.
 */
using Prism.Commands;
using Prism.Mvvm;
using System.Windows;
using System.Windows.Input;

namespace RALNOVIA.UpdateAssistant.Base
{
    internal class RALNOVIAViewBase : BindableBase
    {
        //最小化窗口
        public ICommand MinWindowCommand
        {
            get
            {
                // Each getter access builds a new DelegateCommand. A parameter that is not a
                // Window makes the cast throw.
                return new DelegateCommand<object>((o) =>
                {
                    ((Window)o).WindowState = WindowState.Minimized;
                });
            }
        }
        //关闭窗口
        public ICommand CloseWindowCommand
        {
            get
            {
                return new DelegateCommand<object>((o) =>
                {
                    ((Window)o).Close();
                });
            }
        }
        //最大化窗口
        public ICommand MaxWindowCommand
        {
            get
            {
                return new DelegateCommand<object>(this.OnMaxWindow);
            }
        }
        private void OnMaxWindow(object obj)
        {
            // Unlike the other two commands, a non-Window parameter is ignored here. Otherwise the
            // state toggles between Maximized and Normal.
            var window = obj as Window;
            if (window != null)
            {
                //如果是最大化的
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
