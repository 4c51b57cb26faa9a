// Stand-in for the host application's shared library: logging, hidden strings, settings, the
// day start shift and date helpers, time, string/colour/IO helpers and plug-in context.
using System.Globalization;
using Finkit.ManicTime.ServerCrossplatform.Settings;

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteInfo(string message) => Console.Error.WriteLine("INFO  " + message);

        public static void WriteInfo(string format, params object[] args) => WriteInfo(string.Format(format, args));

        public static void WriteError(string message) => Console.Error.WriteLine("ERROR " + message);

        public static void WriteError(Exception exception) => WriteError(exception.ToString());

        public static void WriteError(string message, Exception exception) => WriteError(message + exception);
    }
}

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// The host's string table hides its text behind numbers; this stand-in holds none of it and
    /// answers each number with that number as text.
    /// </summary>
    public static class StringTable
    {
        public static string LookupString(int id) => id.ToString(CultureInfo.InvariantCulture);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks the class the host creates for a plug-in once the container is built.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext
    {
        /// <summary>Folder the plug-in's assembly was loaded from.</summary>
        public string AssemblyDir { get; init; }

        /// <summary>Folder the plug-in keeps its own data in.</summary>
        public string ContentDir { get; init; }

        /// <summary>Identifies the plug-in that registers a timeline type.</summary>
        public string Spec { get; init; }
    }
}

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);

        string DataDir();

        DayStartShift GetDayStartShift();
    }

    /// <summary>The application settings: snapshots to read, and a subscription to changes.</summary>
    public class GlobalAppSettings
    {
        private readonly object _lock = new();
        private readonly string _dataDir;
        private Dictionary<string, object> _values = new();
        private event Action<IGlobalAppSettingsSnapshot> Changed;

        public GlobalAppSettings(string dataDir) => _dataDir = dataDir;

        public IGlobalAppSettingsSnapshot GetSnapshot(object context = null, bool refresh = false)
        {
            lock (_lock)
                return new GlobalAppSettingsSnapshot(_dataDir, new Dictionary<string, object>(_values));
        }

        /// <summary>Changes one setting and calls every subscriber back with the new snapshot.</summary>
        public void Set(string key, object value)
        {
            lock (_lock)
                _values = new Dictionary<string, object>(_values) { [key] = value };
            Changed?.Invoke(GetSnapshot());
        }

        /// <summary>Calls back on every change until the returned subscription is disposed; a failing callback is logged.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChange)
        {
            Action<IGlobalAppSettingsSnapshot> handler = snapshot =>
            {
                try { onChange(snapshot); }
                catch (Exception ex) { Logging.ApplicationLog.WriteError(ex); }
            };
            Changed += handler;
            return new Subscription(() => Changed -= handler);
        }

        private sealed class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }
    }

    /// <summary>How far past midnight a day starts; days and their ranges move by it.</summary>
    public readonly struct DayStartShift
    {
        private readonly TimeSpan _shift;

        public DayStartShift(TimeSpan shift) => _shift = shift;

        public static implicit operator TimeSpan(DayStartShift shift) => shift._shift;

        /// <summary>Local midnight of the given day number.</summary>
        public static DateTime GetMidnightForAppropriateDate(int date) => Time.DateHelper.DecodeDate(date);
    }
}

namespace Finkit.ManicTime.ServerCrossplatform.Settings
{
    using Finkit.ManicTime.Shared.AppSettings;

    public class GlobalAppSettingsSnapshot : IGlobalAppSettingsSnapshot
    {
        /// <summary>Setting that holds the day start shift as a TimeSpan.</summary>
        public const string DayStartShiftKey = "DayStartShift";

        private readonly string _dataDir;
        private readonly IReadOnlyDictionary<string, object> _values;

        public GlobalAppSettingsSnapshot(string dataDir, IReadOnlyDictionary<string, object> values)
        {
            _dataDir = dataDir;
            _values = values;
        }

        public T Get<T>(string key) => _values.TryGetValue(key, out var value) && value is T typed ? typed : default;

        public string DataDir() => _dataDir;

        public DayStartShift GetDayStartShift() => new(Get<TimeSpan>(DayStartShiftKey));
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    /// <summary>Dates as consecutive day numbers: day 0 is 0001-01-01.</summary>
    public static class DateHelper
    {
        public static int EncodeDate(DateTime date) => (int)(date.Date.Ticks / TimeSpan.TicksPerDay);

        public static DateTime DecodeDate(int date) => new(date * TimeSpan.TicksPerDay);
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    using Finkit.ManicTime.Shared.Time;

    public static class DayStartShiftExtensions
    {
        /// <summary>When the given day starts: its midnight plus the shift.</summary>
        public static DateTime AsStartDateTime(this int date, TimeSpan dayStartShift) => DateHelper.DecodeDate(date) + dayStartShift;

        /// <summary>When the given day ends: the next day's start.</summary>
        public static DateTime AsEndDateTime(this int date, TimeSpan dayStartShift) => DateHelper.DecodeDate(date + 1) + dayStartShift;

        /// <summary>The day a moment belongs to, once the shift is taken off.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;

        /// <summary>The moment with the shift taken off, as the unshifted clock would read it.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }
}

namespace Finkit.ManicTime.Common
{
    public static class DateTimeHelper
    {
        /// <summary>A calendar's time as local clock time.</summary>
        public static DateTime FromUnshiftedDateTime(this DateTime time) => Shared.TimeProviders.ClockTimeExtensions.ToClockLocalTime(time);
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    public class TimeProvider
    {
        public virtual DateTime GetUtcDateTimeNow() => DateTime.UtcNow;

        public virtual DateTime GetLocalDateTimeToday() => DateTime.Today;
    }

    public class Clock
    {
        public static Clock System { get; } = new();

        public DateTime DateTimeToday() => DateTime.Today;
    }

    public static class ClockTimeExtensions
    {
        /// <summary>A server time as local clock time.</summary>
        public static DateTime ToClockLocalTime(this DateTime time) =>
            time.Kind == DateTimeKind.Unspecified ? time : time.ToLocalTime();
    }
}
