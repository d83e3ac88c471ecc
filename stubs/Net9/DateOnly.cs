// Stands in for .NET 9's DateOnly and TimeOnly, which Mono's base library lacks.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System;

/// <summary>A calendar day, kept as the number of days since 0001-01-01.</summary>
[JsonConverter(typeof(Json))]
public readonly struct DateOnly : IComparable<DateOnly>, IEquatable<DateOnly>, IFormattable
{
    private DateOnly(int dayNumber) => DayNumber = dayNumber;
    public DateOnly(int year, int month, int day) : this(FromDateTime(new DateTime(year, month, day)).DayNumber) { }

    public static DateOnly MinValue => default;
    public int DayNumber { get; }
    private DateTime Midnight => new(DayNumber * TimeSpan.TicksPerDay);
    public int Year => Midnight.Year;
    public int Month => Midnight.Month;
    public int Day => Midnight.Day;
    public DayOfWeek DayOfWeek => Midnight.DayOfWeek;

    public static DateOnly FromDateTime(DateTime dateTime) => new((int)(dateTime.Ticks / TimeSpan.TicksPerDay));
    public DateTime ToDateTime(TimeOnly time) => ToDateTime(time, DateTimeKind.Unspecified);
    public DateTime ToDateTime(TimeOnly time, DateTimeKind kind) => new(Midnight.Ticks + time.Ticks, kind);
    public DateOnly AddDays(int days) => FromDateTime(Midnight.AddDays(days));
    public DateOnly AddMonths(int months) => FromDateTime(Midnight.AddMonths(months));
    public DateOnly AddYears(int years) => FromDateTime(Midnight.AddYears(years));

    /// <summary>
    /// Any time part the format parses is dropped here, where .NET's DateOnly.ParseExact throws a
    /// FormatException for a format with time specifiers.
    /// </summary>
    public static DateOnly ParseExact(string s, string format, IFormatProvider? provider = null) =>
        FromDateTime(DateTime.ParseExact(s, format, provider));
    public static bool TryParseExact(string? s, string format, out DateOnly result) =>
        TryParseExact(s, format, null, DateTimeStyles.None, out result);
    public static bool TryParseExact(string? s, string format, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
    {
        bool parsed = DateTime.TryParseExact(s, format, provider, style, out var value);
        result = FromDateTime(value);
        return parsed;
    }

    public override string ToString() => ToString(null, null);
    public string ToString(string? format) => ToString(format, null);
    /// <summary>
    /// Formats are applied to the day's midnight, so time specifiers such as "HH" give "00" here,
    /// while .NET's DateOnly.ToString throws a FormatException for them.
    /// </summary>
    public string ToString(string? format, IFormatProvider? provider) =>
        Midnight.ToString(string.IsNullOrEmpty(format) ? "d" : format, provider);

    public int CompareTo(DateOnly other) => DayNumber.CompareTo(other.DayNumber);
    public bool Equals(DateOnly other) => DayNumber == other.DayNumber;
    public override bool Equals(object? obj) => obj is DateOnly other && Equals(other);
    public override int GetHashCode() => DayNumber;
    public static bool operator ==(DateOnly a, DateOnly b) => a.DayNumber == b.DayNumber;
    public static bool operator !=(DateOnly a, DateOnly b) => a.DayNumber != b.DayNumber;
    public static bool operator <(DateOnly a, DateOnly b) => a.DayNumber < b.DayNumber;
    public static bool operator <=(DateOnly a, DateOnly b) => a.DayNumber <= b.DayNumber;
    public static bool operator >(DateOnly a, DateOnly b) => a.DayNumber > b.DayNumber;
    public static bool operator >=(DateOnly a, DateOnly b) => a.DayNumber >= b.DayNumber;

    /// <summary>JSON as "yyyy-MM-dd", the form .NET 9's System.Text.Json gives DateOnly.</summary>
    private sealed class Json : JsonConverter<DateOnly>
    {
        public override DateOnly Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
            ParseExact(reader.GetString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }
}

/// <summary>A time of day, in ticks after midnight.</summary>
public readonly struct TimeOnly
{
    public TimeOnly(int hour, int minute) => Ticks = new DateTime(1, 1, 1, hour, minute, 0).Ticks;

    public static TimeOnly MinValue => default;
    public long Ticks { get; }
}
