// Part of a stand-in for the Prism library (not the real Prism), written from its callers in this repository.
using System.Collections.Generic;

namespace Prism.Regions
{
    /// <summary>
    /// Named values passed with RequestNavigate.
    /// </summary>
    public class NavigationParameters
    {
        private readonly Dictionary<string, object> _values = new();

        public void Add(string key, object value)
        {
            _values.Add(key, value);
        }

        /// <summary>The value under key converted to T; default(T) when missing.</summary>
        public T GetValue<T>(string key)
        {
            return _values.TryGetValue(key, out var value) ? ParameterValue.Convert<T>(value) : default;
        }
    }
}
