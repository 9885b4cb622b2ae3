// Part of a stand-in for the Prism library (not the real Prism), written from its callers in this repository.
using System;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Unity;
using Unity.Lifetime;

namespace Prism.Unity
{
    /// <summary>
    /// IContainerRegistry and IContainerProvider handed on to a Unity container.
    /// Navigation views and dialog views are named registrations of object; dialog windows are named registrations of IDialogWindow.
    /// </summary>
    public class UnityContainerExtension : IContainerRegistry, IContainerProvider
    {
        private IUnityContainer Instance { get; } = new UnityContainer();

        #region IContainerRegistry

        public IContainerRegistry RegisterSingleton<T>()
        {
            Instance.RegisterSingleton<T>();
            return this;
        }

        IContainerRegistry IContainerRegistry.RegisterSingleton<TFrom, TTo>()
        {
            Instance.RegisterSingleton<TFrom, TTo>();
            return this;
        }

        IContainerRegistry IContainerRegistry.RegisterInstance<T>(T instance)
        {
            Instance.RegisterInstance(typeof(T), null, instance, new ContainerControlledLifetimeManager());
            return this;
        }

        public IContainerRegistry RegisterForNavigation<TView>(string name = null)
        {
            Instance.RegisterType(typeof(object), typeof(TView), name ?? typeof(TView).Name);
            return this;
        }

        public IContainerRegistry RegisterDialog<TView, TViewModel>(string name = null)
        {
            ViewModelLocator.Register(typeof(TView), typeof(TViewModel));
            return RegisterForNavigation<TView>(name);
        }

        public IContainerRegistry RegisterDialogWindow<TWindow>(string name = null) where TWindow : IDialogWindow
        {
            Instance.RegisterType(typeof(IDialogWindow), typeof(TWindow), name);
            return this;
        }

        #endregion

        #region IContainerProvider

        public T Resolve<T>()
        {
            return Instance.Resolve<T>();
        }

        object IContainerProvider.Resolve(Type type)
        {
            return Instance.Resolve(type);
        }

        object IContainerProvider.Resolve(Type type, string name)
        {
            return Instance.Resolve(type, name);
        }

        bool IContainerProvider.IsRegistered(Type type, string name)
        {
            return Instance.IsRegistered(type, name);
        }

        #endregion
    }
}
