// Part of a stand-in for the Prism library (not the real Prism), written from its callers in this repository.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Regions
{
    /// <summary>
    /// Regions are ContentControls named with the attached property RegionManager.RegionName, in any window.
    /// RequestNavigate puts the view registered under the view name into the region's ContentControl:
    /// a view shown there before under the same name is kept when its view model (or the view) is INavigationAware and
    /// IsNavigationTarget returns true; otherwise a new view is resolved from the container.
    /// The current view is told OnNavigatedFrom, the shown view OnNavigatedTo.
    /// A request for a region whose ContentControl does not exist yet is carried out when the control gets the region name
    /// (the last request per region wins).
    /// </summary>
    public class RegionManager : IRegionManager
    {
        #region RegionName attached property

        public static readonly DependencyProperty RegionNameProperty =
            DependencyProperty.RegisterAttached("RegionName", typeof(string), typeof(RegionManager),
                new PropertyMetadata(null, OnRegionNameChanged));

        public static string GetRegionName(DependencyObject obj)
        {
            return (string)obj.GetValue(RegionNameProperty);
        }

        public static void SetRegionName(DependencyObject obj, string value)
        {
            obj.SetValue(RegionNameProperty, value);
        }

        // The region controls of all windows, by region name (a later control with the same name replaces the earlier one).
        private static readonly Dictionary<string, ContentControl> _controls = new();
        private static event Action<string> RegionAdded;

        private static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ContentControl control)
            {
                throw new InvalidOperationException("RegionManager.RegionName is only supported on a ContentControl.");
            }
            lock (_controls)
            {
                if (e.OldValue is string oldName && _controls.TryGetValue(oldName, out var old) && old == control)
                {
                    _controls.Remove(oldName);
                }
                if (e.NewValue is string newName && newName.Length > 0)
                {
                    _controls[newName] = control;
                }
            }
            if (e.NewValue is string name && name.Length > 0)
            {
                RegionAdded?.Invoke(name);
            }
        }

        private static ContentControl FindControl(string regionName)
        {
            lock (_controls)
            {
                return _controls.TryGetValue(regionName, out var control) ? control : null;
            }
        }

        #endregion

        private class Region
        {
            public object Current;
            // The views shown in this region that may be reused, one per view name.
            public readonly Dictionary<string, object> Views = new();
        }

        private readonly IContainerProvider _container;
        private readonly Dictionary<string, Region> _regions = new();
        private readonly Dictionary<string, (string ViewName, NavigationParameters Parameters)> _pending = new();

        public RegionManager(IContainerProvider container)
        {
            _container = container;
            RegionAdded += OnRegionAdded;
        }

        public void RequestNavigate(string regionName, string viewName)
        {
            RequestNavigate(regionName, viewName, null);
        }

        public void RequestNavigate(string regionName, string viewName, NavigationParameters navigationParameters)
        {
            var parameters = navigationParameters ?? new NavigationParameters();
            ContentControl control;
            lock (_pending)
            {
                control = FindControl(regionName);
                if (control == null)
                {
                    _pending[regionName] = (viewName, parameters);
                    return;
                }
            }
            if (control.Dispatcher.CheckAccess())
            {
                Navigate(regionName, control, viewName, parameters);
            }
            else
            {
                control.Dispatcher.Invoke(() => Navigate(regionName, control, viewName, parameters));
            }
        }

        private void OnRegionAdded(string regionName)
        {
            (string ViewName, NavigationParameters Parameters) request;
            lock (_pending)
            {
                if (!_pending.Remove(regionName, out request))
                {
                    return;
                }
            }
            var control = FindControl(regionName);
            if (control != null)
            {
                Navigate(regionName, control, request.ViewName, request.Parameters);
            }
        }

        private void Navigate(string regionName, ContentControl control, string viewName, NavigationParameters parameters)
        {
            if (!_regions.TryGetValue(regionName, out var region))
            {
                region = new Region();
                _regions.Add(regionName, region);
            }
            var context = new NavigationContext(parameters);

            if (!region.Views.TryGetValue(viewName, out var view) || !IsNavigationTarget(view, context))
            {
                // Unity would hand out a plain object for a name nobody registered.
                if (!_container.IsRegistered(typeof(object), viewName))
                {
                    throw new InvalidOperationException($"No view is registered for navigation under '{viewName}'.");
                }
                view = _container.Resolve(typeof(object), viewName);
                if (view is FrameworkElement element && element.DataContext == null)
                {
                    ViewModelLocator.WireViewModel(element, _container);
                }
                region.Views[viewName] = view;
            }

            if (region.Current != null)
            {
                foreach (var aware in NavigationAwares(region.Current))
                {
                    aware.OnNavigatedFrom(context);
                }
            }

            // A kept view may still sit in an earlier control of this region (its window or parent view was rebuilt).
            if (view is FrameworkElement shown && shown.Parent is ContentControl previous && previous != control)
            {
                previous.Content = null;
            }
            control.Content = view;
            region.Current = view;

            foreach (var aware in NavigationAwares(view))
            {
                aware.OnNavigatedTo(context);
            }
        }

        // A view kept under this name is reused unless its INavigationAware parts all decline.
        private static bool IsNavigationTarget(object view, NavigationContext context)
        {
            var awares = NavigationAwares(view);
            return awares.Count == 0 || awares.Exists(aware => aware.IsNavigationTarget(context));
        }

        // The view's view model (DataContext) and the view itself, where they are INavigationAware.
        private static List<INavigationAware> NavigationAwares(object view)
        {
            var list = new List<INavigationAware>();
            if (view is FrameworkElement element && element.DataContext is INavigationAware viewModel)
            {
                list.Add(viewModel);
            }
            if (view is INavigationAware aware && !list.Contains(aware))
            {
                list.Add(aware);
            }
            return list;
        }
    }
}
