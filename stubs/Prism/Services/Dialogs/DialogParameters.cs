// Part of a stand-in for the Prism library (not the real Prism), written from its callers in this repository.
using System.Collections;
using System.Collections.Generic;

namespace Prism.Services.Dialogs
{
    public interface IDialogParameters
    {
        void Add(string key, object value);

        bool ContainsKey(string key);

        /// <summary>The value under key converted to T; default(T) when missing.</summary>
        T GetValue<T>(string key);
    }

    /// <summary>
    /// Named values passed to a dialog. Supports collection initializers: new DialogParameters { { "key", value } }.
    /// </summary>
    public class DialogParameters : IDialogParameters, IEnumerable<KeyValuePair<string, object>>
    {
        private readonly Dictionary<string, object> _values = new();

        public void Add(string key, object value)
        {
            _values.Add(key, value);
        }

        public bool ContainsKey(string key)
        {
            return _values.ContainsKey(key);
        }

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
