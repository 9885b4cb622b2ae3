// Part of a stand-in for the Prism library (not the real Prism), written from its callers in this repository.
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Services.Dialogs
{
    /// <summary>
    /// Shows the view registered under a dialog name (RegisterDialog) as the Content of a modal dialog window: the one
    /// registered under the window name (RegisterDialogWindow), else the one registered without a name, else a DialogWindow.
    /// The view's view model must be IDialogAware: it becomes the window's DataContext, gives the Title, is told
    /// OnDialogOpened before the window shows, closes it with RequestClose, may refuse closing in CanCloseDialog, and is
    /// told OnDialogClosed before the callback gets the result (ButtonResult.None when the window was closed otherwise).
    /// </summary>
    public class DialogService : IDialogService
    {
        private readonly IContainerProvider _container;

        public DialogService(IContainerProvider container)
        {
            _container = container;
        }

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            ShowDialog(name, parameters, callback, null);
        }

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback, string windowName)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(() => Show(name, parameters, callback, windowName));
            }
            else
            {
                Show(name, parameters, callback, windowName);
            }
        }

        private void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback, string windowName)
        {
            // Unity would hand out a plain object for a name nobody registered.
            if (!_container.IsRegistered(typeof(object), name))
            {
                throw new InvalidOperationException($"No dialog is registered under '{name}'.");
            }
            var content = _container.Resolve(typeof(object), name);
            var view = content as FrameworkElement;
            if (view != null && view.DataContext == null)
            {
                ViewModelLocator.WireViewModel(view, _container);
            }
            var viewModel = view?.DataContext as IDialogAware ?? content as IDialogAware;
            if (viewModel == null)
            {
                throw new InvalidOperationException($"The dialog '{name}' has no view model implementing IDialogAware.");
            }

            var window = CreateWindow(windowName);
            window.Content = content;
            window.DataContext = view?.DataContext ?? viewModel;
            if (window is Window shown && shown.ReadLocalValue(Window.TitleProperty) == DependencyProperty.UnsetValue)
            {
                shown.SetBinding(Window.TitleProperty, new Binding(nameof(IDialogAware.Title)) { Source = viewModel });
            }
            var owner = ActiveWindow();
            if (owner != null && !ReferenceEquals(owner, window))
            {
                window.Owner = owner;
            }

            Action<IDialogResult> requestClose = result =>
            {
                if (window is Window w && !w.Dispatcher.CheckAccess())
                {
                    w.Dispatcher.Invoke(() => { window.Result = result; window.Close(); });
                    return;
                }
                window.Result = result;
                window.Close();
            };
            CancelEventHandler closing = (sender, e) =>
            {
                if (!viewModel.CanCloseDialog())
                {
                    e.Cancel = true;
                }
            };
            EventHandler closed = null;
            closed = (sender, e) =>
            {
                window.Closing -= closing;
                window.Closed -= closed;
                viewModel.RequestClose -= requestClose;
                viewModel.OnDialogClosed();
                callback?.Invoke(window.Result ?? new DialogResult(ButtonResult.None));
            };
            viewModel.RequestClose += requestClose;
            window.Closing += closing;
            window.Closed += closed;

            viewModel.OnDialogOpened(parameters ?? new DialogParameters());
            window.ShowDialog();
        }

        private IDialogWindow CreateWindow(string windowName)
        {
            if (!string.IsNullOrEmpty(windowName) && _container.IsRegistered(typeof(IDialogWindow), windowName))
            {
                return (IDialogWindow)_container.Resolve(typeof(IDialogWindow), windowName);
            }
            if (_container.IsRegistered(typeof(IDialogWindow), null))
            {
                return (IDialogWindow)_container.Resolve(typeof(IDialogWindow));
            }
            return new DialogWindow();
        }

        private static Window ActiveWindow()
        {
            var application = Application.Current;
            if (application == null)
            {
                return null;
            }
            foreach (Window window in application.Windows)
            {
                if (window.IsActive)
                {
                    return window;
                }
            }
            return null;
        }
    }
}
