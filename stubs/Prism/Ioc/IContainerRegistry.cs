// Part of a stand-in for the Prism library (not the real Prism), written from its callers in this repository.
using Prism.Services.Dialogs;

namespace Prism.Ioc
{
    /// <summary>
    /// Registrations made in PrismApplication.RegisterTypes. Each method returns the registry, so calls can be chained.
    /// </summary>
    public interface IContainerRegistry
    {
        /// <summary>One T for the container's lifetime.</summary>
        IContainerRegistry RegisterSingleton<T>();

        /// <summary>One TTo for the container's lifetime, handed out for TFrom.</summary>
        internal IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : TFrom;

        /// <summary>The given instance for every resolve of T.</summary>
        internal IContainerRegistry RegisterInstance<T>(T instance);

        /// <summary>TView for RequestNavigate under the name (default: the type's name).</summary>
        IContainerRegistry RegisterForNavigation<TView>(string name = null);

        /// <summary>TView for IDialogService.ShowDialog under the name, with TViewModel as the view's DataContext.</summary>
        IContainerRegistry RegisterDialog<TView, TViewModel>(string name = null);

        /// <summary>
        /// The window hosting dialogs shown with this windowName; without a name, the window for dialogs shown without one.
        /// </summary>
        IContainerRegistry RegisterDialogWindow<TWindow>(string name = null) where TWindow : IDialogWindow;
    }
}
