/*
 * Converts between interval text such as 90s and TimeSpan values: TryParse splits off the unit
 * suffix, checks the digits and scales them to milliseconds, and Format prints a value in the
 * largest unit that divides it evenly.
 */
using System.Globalization;

namespace Sellevio.MonitorFiles;

/// <summary>A monitor interval: a number followed by <c>ms</c>, <c>s</c>, <c>m</c>, or <c>h</c>.</summary>
public static class Duration
{
    private const long Second = 1000;
    private const long Minute = 60_000;
    private const long Hour = 3_600_000;

    /// <summary>
    /// Ordered largest first, so 90000 ms skips h and m, which leave remainders, and formats as
    /// 90s; ms is the fallback rather than an entry.
    /// </summary>
    private static readonly (long Milliseconds, string Unit)[] Units =
    [
        (Hour, "h"),
        (Minute, "m"),
        (Second, "s")
    ];

    public static bool TryParse(string text, out TimeSpan value)
    {
        value = default;

        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // ms is tested first because it also ends in s; any other unit is taken as the last
        // character, and unknown units fail in the switch below.
        var unit = text.EndsWith("ms", StringComparison.Ordinal) ? "ms" : text[^1..];
        var digits = text[..^unit.Length];

        // Rejecting a leading 0 excludes zero itself as well as padded forms like 05s.
        if (digits.Length == 0
            || digits[0] == '0'
            || !digits.All(char.IsAsciiDigit)
            || !long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var count))
        {
            return false;
        }

        var milliseconds = unit switch
        {
            "ms" => (double)count,
            "s" => (double)count * Second,
            "m" => (double)count * Minute,
            "h" => (double)count * Hour,
            _ => (double?)null
        };

        if (milliseconds is not { } ms || ms > TimeSpan.MaxValue.TotalMilliseconds)
        {
            return false;
        }

        value = TimeSpan.FromMilliseconds(ms);
        return true;
    }

    public static string Format(TimeSpan value)
    {
        var whole = (long)value.TotalMilliseconds;

        foreach (var (milliseconds, unit) in Units)
        {
            if (whole > 0 && whole % milliseconds == 0)
            {
                return $"{whole / milliseconds}{unit}";
            }
        }

        return $"{whole}ms";
    }
}
