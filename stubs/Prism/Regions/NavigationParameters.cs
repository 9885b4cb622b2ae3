// Part of a stand-in for the Prism library (not the real Prism), written from its callers in this repository.
using System.Collections;
using System.Collections.Generic;

namespace Prism.Regions
{
    /// <summary>
    /// Named values passed with RequestNavigate. Supports collection initializers: new NavigationParameters { { "key", value } }.
    /// </summary>
    public class NavigationParameters : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly Dictionary<string, object> _values = new();

        public void Add(string key, object value)
        {
            _values.Add(key, value);
        }

        /// <summary>The value under key, null when missing; setting adds or replaces.</summary>
        public object this[string key]
        {
            get { return _values.TryGetValue(key, out var value) ? value : null; }
            set { _values[key] = value; }
        }

        public int Count => _values.Count;

        public bool ContainsKey(string key)
        {
            return _values.ContainsKey(key);
        }

        /// <summary>The value under key converted to T; default(T) when missing.</summary>
        public T GetValue<T>(string key)
        {
            return _values.TryGetValue(key, out var value) ? ParameterValue.Convert<T>(value) : default;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return _values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
