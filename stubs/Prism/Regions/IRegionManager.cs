// Part of a stand-in for the Prism library (not the real Prism), written from its callers in this repository.
namespace Prism.Regions
{
    public interface IRegionManager
    {
        /// <summary>Shows the view registered for navigation under viewName in the region.</summary>
        void RequestNavigate(string regionName, string viewName);

        /// <summary>As RequestNavigate(regionName, viewName), handing the parameters to the views' INavigationAware.</summary>
        void RequestNavigate(string regionName, string viewName, NavigationParameters navigationParameters);
    }
}
