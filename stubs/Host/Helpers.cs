// Stand-in for the host's time, colour, day-start shift, threading and text helpers.
using Finkit.ManicTime.Shared.AppSettings;

namespace Finkit.ManicTime.Shared
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        /// <summary>Packs the channels as 0xRRGGBB.</summary>
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;

        /// <summary>A "#RRGGBB" colour as packed ARGB, opaque.</summary>
        public static int ToArgb(string htmlColor) => unchecked((int)0xFF000000) | Convert.ToInt32(htmlColor.TrimStart('#'), 16);
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour picked from the text, the same for the same text on every run.</summary>
        public static int GetRandomColor(string seed)
        {
            var hash = 2166136261;
            foreach (var c in seed)
                hash = (hash ^ c) * 16777619;
            return (int)(hash & 0xFFFFFF);
        }
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o");
    }

    public static class EnumerableHelper
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    /// <summary>How long after midnight the user's day starts.</summary>
    public readonly struct DayStartShift(TimeSpan shift)
    {
        private readonly TimeSpan shift = shift;

        public static explicit operator TimeSpan(DayStartShift dayStartShift) => dayStartShift.shift;

        public static implicit operator DayStartShift(TimeSpan shift) => new(shift);
    }

    public static class DayStartShiftAppSettingsExtensions
    {
        /// <summary>The "DayStartShift" setting (a time span such as 04:00); none by default.</summary>
        public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot settings)
            => new(TimeSpan.TryParse(settings.Get<string>("DayStartShift"), out var shift) ? shift : TimeSpan.Zero);

        /// <summary>The time on the shifted day's clock, where the day starts at midnight.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;

        /// <summary>The shifted start of the day that the time falls on.</summary>
        public static DateTime AsStartDate(this DateTime time, DayStartShift dayStartShift) => (time - (TimeSpan)dayStartShift).Date + (TimeSpan)dayStartShift;
    }

    public static class DateTimeHelper
    {
        /// <summary>The time as a plain local clock time, without a kind.</summary>
        public static DateTime FromUnshiftedDateTime(this DateTime time)
            => DateTime.SpecifyKind(time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time, DateTimeKind.Unspecified);
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    /// <summary>Day numbers (as DateOnly.DayNumber) to the start and end of the shifted day.</summary>
    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(this int day, TimeSpan dayStartShift)
            => DateOnly.FromDayNumber(day).ToDateTime(TimeOnly.MinValue) + dayStartShift;

        public static DateTime AsEndDateTime(this int day, TimeSpan dayStartShift) => AsStartDateTime(day + 1, dayStartShift);
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class PluginDescriptionExtensions
    {
        /// <summary>The display name, followed by the details on their own lines when there are any.</summary>
        public static string GetPluginDetailsDescription(this string displayName, string? details)
            => string.IsNullOrEmpty(details) ? displayName : displayName + Environment.NewLine + details;

        public static string GetPluginTooltipDescription(this string displayName, string? details) => GetPluginDetailsDescription(displayName, details);
    }
}

namespace Finkit.ManicTime.Shared.Extensions
{
    /// <summary>The host's general extensions; the plug-ins call none of them.</summary>
    public static class SharedExtensions
    {
    }
}

namespace Finkit.ManicTime.Shared.Exceptions
{
    /// <summary>The host's exception helpers; the plug-ins call none of them.</summary>
    public static class SharedExceptions
    {
    }
}
