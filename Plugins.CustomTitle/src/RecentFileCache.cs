using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Remembers the document resolved for one application window, the one the host asked about
    /// last. The host asks for the foreground window, so one entry is enough: a call for another
    /// window (another process, window handle or title) no longer fits the entry and clears it.
    /// The entry also counts the jump-list misses for that window, so a document whose recent file
    /// is not (yet) in a jump list is looked up again only a limited number of times.
    /// </summary>
    public class RecentFileCache
    {
        /// <summary>Jump-list misses allowed for one window before its fallback document is cached.</summary>
        public const int MaxJumpListFileRetries = 3;

        private readonly object _lock = new object();
        private WindowKey _window;
        private DocumentInfo _document;
        private int _jumpListFileRetries;

        /// <summary>
        /// Returns the document cached for this application window, or null when none is cached.
        /// When the entry belongs to another window (or to this window under another title), it is
        /// cleared and the window becomes the one whose retries are counted.
        /// </summary>
        public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
        {
            if (application == null)
                return null;

            var window = WindowKey.From(application);
            lock (_lock)
            {
                if (window.Equals(_window))
                    return _document;

                _window = window;
                _document = null;
                _jumpListFileRetries = 0;
                return null;
            }
        }

        /// <summary>Caches the document for the application window, replacing any other entry.</summary>
        public void Cache(ApplicationInfo application, DocumentInfo document)
        {
            if (application == null)
                return;

            var window = WindowKey.From(application);
            lock (_lock)
            {
                if (!window.Equals(_window))
                    _jumpListFileRetries = 0;
                _window = window;
                _document = document;
            }
        }

        /// <summary>
        /// Counts one more jump-list miss for the current window when <paramref name="increment"/>
        /// is true, and tells whether the misses are now past <see cref="MaxJumpListFileRetries"/>.
        /// With the limit of 3, the first three misses return false and the fourth returns true.
        /// </summary>
        public bool CheckJumpListFileRetryExceeded(bool increment)
        {
            lock (_lock)
            {
                if (increment && _jumpListFileRetries <= MaxJumpListFileRetries)
                    _jumpListFileRetries++;
                return _jumpListFileRetries > MaxJumpListFileRetries;
            }
        }

        /// <summary>Forgets the cached document and the retry count, e.g. when the rules change.</summary>
        public void Clear()
        {
            lock (_lock)
            {
                _window = null;
                _document = null;
                _jumpListFileRetries = 0;
            }
        }

        /// <summary>What makes two calls ask about the same window showing the same title.</summary>
        private sealed record WindowKey(string ProcessName, int? ProcessId, IntPtr WindowHandle, string WindowTitle)
        {
            public static WindowKey From(ApplicationInfo application) =>
                new WindowKey(application.ProcessName?.ToLowerInvariant(), application.ProcessId, application.WindowHandle, application.WindowTitle);
        }
    }
}
