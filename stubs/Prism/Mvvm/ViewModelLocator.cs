// Part of a stand-in for the Prism library (not the real Prism), written from its callers in this repository.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using Prism.Ioc;

namespace Prism.Mvvm
{
    /// <summary>
    /// AutoWireViewModel="True" on a view sets its DataContext to its view model, resolved from the application's container.
    /// The view model is the one registered for the view (RegisterForNavigation/RegisterDialog with a view model), else found by
    /// name: X.Views.Y or X.Views.YView (also X.Views.Sub.YView) goes with X.ViewModels.YViewModel (X.ViewModels.Sub.YViewModel)
    /// in the view's assembly. A view without such a view model keeps its DataContext.
    /// </summary>
    public static class ViewModelLocator
    {
        private static readonly Dictionary<Type, Type> _registered = new();

        public static readonly DependencyProperty AutoWireViewModelProperty =
            DependencyProperty.RegisterAttached("AutoWireViewModel", typeof(bool), typeof(ViewModelLocator),
                new PropertyMetadata(false, OnAutoWireViewModelChanged));

        public static bool GetAutoWireViewModel(DependencyObject obj)
        {
            return (bool)obj.GetValue(AutoWireViewModelProperty);
        }

        public static void SetAutoWireViewModel(DependencyObject obj, bool value)
        {
            obj.SetValue(AutoWireViewModelProperty, value);
        }

        private static void OnAutoWireViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is true && d is FrameworkElement view && !DesignerProperties.GetIsInDesignMode(d))
            {
                WireViewModel(view, ContainerLocator.Container);
            }
        }

        /// <summary>Records the view model registered for a view type.</summary>
        internal static void Register(Type viewType, Type viewModelType)
        {
            lock (_registered)
            {
                _registered[viewType] = viewModelType;
            }
        }

        /// <summary>The view model type for a view type, or null when it has none.</summary>
        internal static Type FindViewModelType(Type viewType)
        {
            lock (_registered)
            {
                if (_registered.TryGetValue(viewType, out var registered))
                {
                    return registered;
                }
            }
            string name = viewType.FullName;
            int index = name == null ? -1 : name.LastIndexOf(".Views.", StringComparison.Ordinal);
            if (index < 0)
            {
                return null;
            }
            string viewModelName = name.Substring(0, index) + ".ViewModels." + name.Substring(index + ".Views.".Length);
            viewModelName += viewModelName.EndsWith("View", StringComparison.Ordinal) ? "Model" : "ViewModel";
            return viewType.Assembly.GetType(viewModelName);
        }

        /// <summary>
        /// Sets the view's DataContext to its view model resolved from the container, unless it already holds one of that type.
        /// </summary>
        internal static void WireViewModel(FrameworkElement view, IContainerProvider container)
        {
            if (container == null)
            {
                return;
            }
            var viewModelType = FindViewModelType(view.GetType());
            if (viewModelType == null || viewModelType.IsInstanceOfType(view.DataContext))
            {
                return;
            }
            view.DataContext = container.Resolve(viewModelType);
        }
    }
}
