/*
 * Remembers the document found for one window and counts failed jump-list lookups. A cached
 * document is returned only while the entry is up to date and belongs to the same window handle.
 * Any mismatch clears it and resets the counter, so each new window gets a fresh retry budget.
 */
using ManicTime.Api;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System;

namespace Plugins.CustomTitle
{
    public class RecentFileCache
    {
        WindowDocumentCache? _cache = null;
        public int _retryCount = 0;

        public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo)
        {
            _cache = new WindowDocumentCache(applicationInfo, documentInfo, DocumentCacheOption.PerProcess);
        }

        public DocumentInfo? GetOrClearFromCache(ApplicationInfo applicationInfo)
        {
            if (_cache is null)
                return null;
            if (_cache.IsCurrentMatch(applicationInfo))
            {
                return _cache.Document;
            }
            _cache = null;
            _retryCount = 0;
            return null;
        }

        /// <summary>
        /// Each counted call also drops the cached document, and the limit is reached on the eighth
        /// increment since the last reset. Passing false only reads the state.
        /// </summary>
        public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
        {
            if (incrementCounter)
            {
                _cache = null;
                _retryCount++;
            }
            return _retryCount > 7;
        }

        internal class WindowDocumentCache : DocumentCache
        {
            private IntPtr _handle;
            public IntPtr WindowHandle { set { _handle = value; } get => _handle; }

            public WindowDocumentCache(ApplicationInfo applicationInfo, DocumentInfo documentInfo, DocumentCacheOption cacheOption) : base(applicationInfo, documentInfo, cacheOption)
            {
                WindowHandle = applicationInfo.WindowHandle;
            }

            /// <summary>
            /// Adds a window-handle check to the base freshness and match tests, so a different
            /// window with an otherwise matching entry is rejected.
            /// </summary>
            public bool IsCurrentMatch(ApplicationInfo applicationInfo)
            {
                if (IsUpToDate() && applicationInfo.WindowHandle.Equals(WindowHandle) && base.IsMatch(applicationInfo))
                    return true;
                else
                    return false;
            }
        }
    }
}
