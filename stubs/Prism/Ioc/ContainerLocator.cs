// Part of a stand-in for the Prism library (not the real Prism), written from its callers in this repository.
namespace Prism.Ioc
{
    /// <summary>
    /// The application's container, set by PrismApplication; read by ViewModelLocator, whose attached property has no other way to reach it.
    /// </summary>
    internal static class ContainerLocator
    {
        public static IContainerProvider Container { get; set; }
    }
}
