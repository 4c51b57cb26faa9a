// Stand-in for the host application's helper library: string, colour, IO, threading, date
// formatting and collection helpers, the LRU cache, and the constants the plug-ins read.
using System.Globalization;
using System.IO;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class StringHelper
    {
        public static bool EqualsIgnoringCase(this string value, string other) =>
            string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

        public static bool IsAnyOfIgnoringCase(this string value, params string[] candidates) =>
            candidates.Any(value.EqualsIgnoringCase);

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> values) => values == null || !values.Any();
    }

    public static class IOHelper
    {
        /// <summary>Runs the action, retrying a few times while the file is held by someone else.</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < 3)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    /// <summary>Colours as 0xRRGGBB integers; ARGB values carry the alpha byte above them.</summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;

        /// <summary>"#RRGGBB" (or "#AARRGGBB") as an ARGB value, opaque when no alpha is given.</summary>
        public static int ToArgb(string color)
        {
            var hex = color.TrimStart('#');
            var value = int.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return hex.Length <= 6 ? unchecked((int)0xFF000000) | value : value;
        }

        /// <summary>"#RRGGBB" as a colour value.</summary>
        public static int ToRgb(this string color) => ToArgb(color) & 0xFFFFFF;
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour picked from the text, the same for the same text in every run.</summary>
        public static int GetRandomColor(string seed)
        {
            var hash = 17;
            foreach (var c in seed)
                hash = unchecked(hash * 31 + c);
            var random = new Random(hash);
            return ColorHelper.RgbValuesToColor(random.Next(64, 256), random.Next(64, 256), random.Next(64, 256));
        }
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class EnumerableHelper
    {
        public static void Each<T>(this IEnumerable<T> values, Action<T> action)
        {
            foreach (var value in values)
                action(value);
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(this DateTime time) => time.ToString("o", CultureInfo.InvariantCulture);
    }

    public static class AppConstants
    {
        /// <summary>Group of the activities imported through Exchange Web Services.</summary>
        public const string ExchangeCalendarGroup = "Exchange calendar";
    }

    /// <summary>Timeline property keys whose values the host keeps secret.</summary>
    public static class SecretTag
    {
        public const string UserName = "UserName";
        public const string Password = "Password";
    }
}

namespace Finkit.ManicTime.Shared
{
    /// <summary>Keeps at most <c>capacity</c> entries, each for at most <c>maxAge</c>; the least recently used goes first.</summary>
    public class LruCache<TKey, TValue>
    {
        private readonly int _capacity;
        private readonly TimeSpan _maxAge;
        private readonly LinkedList<(TKey Key, TValue Value, DateTime AddedUtc)> _order = new();
        private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, DateTime AddedUtc)>> _nodes = new();

        public LruCache(int capacity, TimeSpan maxAge)
        {
            _capacity = capacity;
            _maxAge = maxAge;
        }

        public TValue GetValueOrDefault(TKey key)
        {
            lock (_nodes)
            {
                if (!_nodes.TryGetValue(key, out var node))
                    return default;
                if (DateTime.UtcNow - node.Value.AddedUtc > _maxAge)
                {
                    _order.Remove(node);
                    _nodes.Remove(key);
                    return default;
                }
                _order.Remove(node);
                _order.AddFirst(node);
                return node.Value.Value;
            }
        }

        public void Set(TKey key, TValue value)
        {
            lock (_nodes)
            {
                if (_nodes.Remove(key, out var old))
                    _order.Remove(old);
                _nodes[key] = _order.AddFirst((key, value, DateTime.UtcNow));
                if (_nodes.Count > _capacity)
                {
                    _nodes.Remove(_order.Last!.Value.Key);
                    _order.RemoveLast();
                }
            }
        }
    }
}
