// Part of a stand-in for the Prism library (not the real Prism), written from its callers in this repository.
using System;
using System.Globalization;

namespace Prism
{
    /// <summary>
    /// Converts a stored parameter value to the type asked for (NavigationParameters, DialogParameters).
    /// </summary>
    internal static class ParameterValue
    {
        internal static T Convert<T>(object value)
        {
            if (value == null)
            {
                return default;
            }
            if (value is T typed)
            {
                return typed;
            }
            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (target == typeof(string))
            {
                return (T)(object)System.Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            return (T)System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }
}
