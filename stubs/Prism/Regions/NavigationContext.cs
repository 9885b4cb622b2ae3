// Part of a stand-in for the Prism library (not the real Prism), written from its callers in this repository.
namespace Prism.Regions
{
    /// <summary>
    /// What a navigation hands to INavigationAware: the parameters of the request.
    /// </summary>
    public class NavigationContext
    {
        public NavigationContext(NavigationParameters parameters)
        {
            Parameters = parameters ?? new NavigationParameters();
        }

        public NavigationParameters Parameters { get; }
    }
}
