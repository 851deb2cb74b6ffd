/*
 * Maps path prefixes to handlers and picks the handler whose prefix is the longest of those the
 * URL's path starts with.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace IXRIRIX.Common.Extensibility.WebServer
{
    public class Router<T> where T : class
    {
        #region Instance
        public Router(Action<T> onRegister = null)
        {
            _onRegister = onRegister;
        }
        #endregion

        #region Properties - Fields
        private readonly ConcurrentDictionary<string, T> _handlers = new ConcurrentDictionary<string, T>();
        private readonly Action<T> _onRegister;
        #endregion

        #region Methods
        public void Register(string path, T handler)
        {
            // Registering the same path again replaces the earlier handler, and the callback still
            // runs on every call.
            _handlers[path] = handler;
            _onRegister?.Invoke(handler);
        }

        public T MatchHandlerByUrl(string rawUrl)
        {
            // The URL is cut at the first '?', so '/api/v1?q=/api/v2' is matched as '/api/v1'.
            var path = rawUrl.Split('?')[0];

            // This is a raw ordinal prefix test, so '/api' also matches '/apiary'; with no match
            // the result is null.
            return _handlers.Where(x => path.StartsWith(x.Key, StringComparison.Ordinal))
                .OrderByDescending(x => x.Key.Length)
                .Select(x => x.Value)
                .FirstOrDefault();
        }
        #endregion
    }
}
