// Part of a stand-in for the Prism library (not the real Prism), written from its callers in this repository.
using System.Windows;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace Prism.Unity
{
    /// <summary>
    /// Application base building a Unity container at startup, letting the application register its types and
    /// then creating, initializing and showing the shell.
    /// </summary>
    public abstract class PrismApplication : Application
    {
        /// <summary>The application's container (set in OnStartup).</summary>
        public IContainerProvider Container { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            // The Startup event handlers run first, so what they store is there for RegisterTypes and the shell.
            base.OnStartup(e);

            var extension = new UnityContainerExtension();
            IContainerRegistry container = extension;
            Container = extension;
            ContainerLocator.Container = extension;
            container.RegisterInstance<IContainerProvider>(extension);
            container.RegisterSingleton<IEventAggregator, EventAggregator>();
            container.RegisterSingleton<IRegionManager, RegionManager>();
            container.RegisterSingleton<IDialogService, DialogService>();
            RegisterTypes(container);

            var shell = CreateShell();
            if (shell != null)
            {
                InitializeShell(shell);
            }
            MainWindow?.Show();
        }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected abstract Window CreateShell();

        protected virtual void InitializeShell(Window shell)
        {
            MainWindow = shell;
        }
    }
}
