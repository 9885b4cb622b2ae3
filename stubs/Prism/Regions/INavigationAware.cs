// Part of a stand-in for the Prism library (not the real Prism), written from its callers in this repository.
namespace Prism.Regions
{
    /// <summary>
    /// Implemented by views or view models that take part in region navigation.
    /// </summary>
    public interface INavigationAware
    {
        /// <summary>Called after the view was put into the region.</summary>
        void OnNavigatedTo(NavigationContext navigationContext);

        /// <summary>True to have this existing view (or view model) reused for a navigation to the name it was registered under.</summary>
        bool IsNavigationTarget(NavigationContext navigationContext);

        /// <summary>Called on the region's current view before another navigation replaces or re-shows it.</summary>
        void OnNavigatedFrom(NavigationContext navigationContext);
    }
}
