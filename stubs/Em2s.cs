// Stand-in for the host platform: FendaVia.Em2s base entity, attributes, periods and helper extensions.
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Xml.Linq;

namespace FendaVia.Em2s
{
    public class EntityBase
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public string Name { get; set; }

        public EntityBase Parent { get; set; }

        public override string ToString() => Name;
    }

    [AttributeUsage(AttributeTargets.All)]
    public class LocalizableDisplayNameAttribute(Type resourceType, string key) : Attribute
    {
        public Type ResourceType { get; } = resourceType;

        public string Key { get; } = key;

        public string DisplayName => LocalizableString.Resolve(ResourceType, Key);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class LocalizableEnumMemberDisplayNameAttribute(Type resourceType, string key) : LocalizableDisplayNameAttribute(resourceType, key);

    public class Location
    {
        public Location()
        {
        }

        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }
    }

    public class LocalizableString
    {
        Func<string> resolve;

        public string Value => resolve();

        public static LocalizableString FromString(string text) => new() { resolve = () => text };

        public static LocalizableString FromResource(Expression<Func<string>> resource)
        {
            var member = (MemberExpression)resource.Body;
            return new LocalizableString { resolve = () => Resolve(member.Member.DeclaringType, member.Member.Name) };
        }

        /// <summary>Reads key from the ResourceManager of a generated resource class.</summary>
        internal static string Resolve(Type resourceType, string key)
        {
            var manager = (System.Resources.ResourceManager)resourceType.GetProperty("ResourceManager", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
            return manager?.GetString(key) ?? key;
        }

        public override string ToString() => Value;
    }

    public enum PeriodSpanUnit
    {
        Minutes,
        Hours
    }

    public class PeriodSpan(int value, PeriodSpanUnit unit)
    {
        public int Value { get; } = value;

        public PeriodSpanUnit Unit { get; } = unit;

        public TimeSpan TimeSpan => Unit == PeriodSpanUnit.Hours ? TimeSpan.FromHours(Value) : TimeSpan.FromMinutes(Value);

        public override string ToString() => TimeSpan.ToString();
    }

    public enum SortOrder
    {
        Ascending,
        Descending
    }

    public static class StringHelper
    {
        public static string FormatInvariantCulture(this string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);

        public static string FormatCurrentCulture(this string format, params object[] args) => string.Format(CultureInfo.CurrentCulture, format, args);
    }

    public static class ValidationHelper
    {
        public static void IsNotNull(object value, string paramName = null)
        {
            if (value is null)
                throw new ArgumentNullException(paramName);
        }

        public static void IsLessOrEqualThan(DateTime value, DateTime limit)
        {
            if (value > limit)
                throw new ArgumentOutOfRangeException(nameof(value), value, $"{value:o} is after {limit:o}.");
        }

        public static void IsUtcDateTime(DateTime value)
        {
            if (value.Kind != DateTimeKind.Utc)
                throw new ArgumentException($"{value:o} is not a UTC time.", nameof(value));
        }

        public static void HasNoMillisecond(DateTime value)
        {
            if (value.Millisecond != 0)
                throw new ArgumentException($"{value:o} has milliseconds.", nameof(value));
        }
    }

    public static class DateTimeHelper
    {
        public static DateTime UtcNowInSeconds => DateTime.UtcNow.RoundToSeconds();

        public static DateTime UtcMaxValueInSeconds => DateTime.SpecifyKind(DateTime.MaxValue.RoundToSeconds(), DateTimeKind.Utc);
    }

    public static class DateTimeExtensions
    {
        public static DateTime RoundDate(this DateTime value, TimeSpan step) => new(value.Ticks - value.Ticks % step.Ticks, value.Kind);

        public static DateTime RoundDateToUpper(this DateTime value, TimeSpan step)
        {
            var down = value.RoundDate(step);
            return down == value ? value : down + step;
        }

        public static DateTime Round(this DateTime value, TimeSpan step)
        {
            var down = value.RoundDate(step);
            return value - down >= step - (value - down) ? down + step : down;
        }

        public static DateTime RoundToSeconds(this DateTime value) => value.RoundDate(TimeSpan.FromSeconds(1));

        public static DateTime Min(this DateTime value, DateTime other) => value <= other ? value : other;

        public static DateTime Max(this DateTime value, DateTime other) => value >= other ? value : other;

        public static bool IsLowerThanCurrentUtcTime(this DateTime value)
        {
            if (value > DateTime.UtcNow)
                throw new ArgumentOutOfRangeException(nameof(value), value, $"Cannot compute the future: {value:o} is after the current time.");
            return true;
        }

        public static bool IsValidInterval(this DateTime end, DateTime start)
        {
            if (end <= start)
                throw new ArgumentOutOfRangeException(nameof(end), end, $"The end {end:o} is not after the start {start:o}.");
            return true;
        }
    }

    public static class TraceSourceExtensions
    {
        public static TraceSource Create(this string name) => new(name, SourceLevels.All);

        public static void TraceVerbose(this TraceSource source, string message) => source.TraceEvent(TraceEventType.Verbose, 0, message);

        public static void TraceWarning(this TraceSource source, string message) => source.TraceEvent(TraceEventType.Warning, 0, message);

        public static void TraceError(this TraceSource source, string message) => source.TraceEvent(TraceEventType.Error, 0, message);

        public static void TraceException(this TraceSource source, Exception exception) => source.TraceEvent(TraceEventType.Error, 0, exception.ToString());
    }

    public static class CollectionExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        public static void RemoveItems<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items.ToList())
                collection.Remove(item);
        }

        public static ReadOnlyCollection<T> ToReadOnlyCollection<T>(this IEnumerable<T> items) => new(items.ToList());

        public static IEnumerable<T> OrderBy<T, TKey>(this IEnumerable<T> items, Func<T, TKey> key, SortOrder order) =>
            order == SortOrder.Descending ? Enumerable.OrderByDescending(items, key) : Enumerable.OrderBy(items, key);

        public static XElement AddAttribute(this XElement element, string name, DateTime value)
        {
            element.SetAttributeValue(name, value);
            return element;
        }

        public static T GetService<T>(this IServiceProvider provider) => (T)provider.GetService(typeof(T));
    }
}
