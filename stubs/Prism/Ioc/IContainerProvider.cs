// Part of a stand-in for the Prism library (not the real Prism), written from its callers in this repository.
using System;

namespace Prism.Ioc
{
    /// <summary>
    /// Resolves objects from the application's container.
    /// </summary>
    public interface IContainerProvider
    {
        T Resolve<T>();

        internal object Resolve(Type type);

        /// <summary>Resolves a named registration (navigation views and dialogs are registered by name as object).</summary>
        internal object Resolve(Type type, string name);

        internal bool IsRegistered(Type type, string name);
    }
}
