/*
 * Converts between TimeSpan values, date ranges and ISO 8601 duration text using NodaTime periods,
 * and validates duration input for FluentValidation. Parsing goes through the normalizing ISO
 * pattern and then the private ToTimeSpan, which turns years and months into fixed day counts.
 * Formatting goes through FormatIso, which returns an empty string for periods that are too large.
 */
using FluentValidation;
using NodaTime;
using NodaTime.Text;

namespace dalrimex.Core.Helpers;

public static class Iso8601DurationHelpers
{
    private const long SafeOverflowLongMaxValue = 92233720368547758L;

    public const string DurationNotValidMessage =
        "'{0}' is not valid. It must be in 'P(n)Y(n)M(n)DT(n)H(n)M(n)S' format\nFor example:\n    P3Y6M4DT12H30M5S\nRepresents a duration of three years, six months, four days, twelve hours, thirty minutes, and five seconds.";

    public static string TimeSpanToIso8601Duration(this TimeSpan value) => FormatIso(Period.FromTicks(value.Ticks));

    public static string GetIso8601Duration(DateTime start, DateTime end) => FormatIso(
        Period.Between(LocalDateTime.FromDateTime(start), LocalDateTime.FromDateTime(end)));

    /// <summary>
    /// Returns null for blank or unparsable text; unlike the two validators, it does not reject a
    /// minus sign.
    /// </summary>
    public static TimeSpan? Iso8601DurationToTimeSpan(this string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var parseResult = PeriodPattern.NormalizingIso.Parse(value);

        if (!parseResult.Success)
        {
            return null;
        }

        // For example, P1Y2M becomes 365 + 2 × 30 = 425 days.
        return parseResult.Value.ToTimeSpan();
    }

    public static bool ValidateIso8601Duration<TCommand>(this ValidationContext<TCommand> context, string propertyName,
        string? iso8601Duration, out TimeSpan? timeSpanDuration)
        where TCommand : class
    {
        timeSpanDuration = null;

        // Blank input passes with a null result, so the field is optional.
        if (string.IsNullOrWhiteSpace(iso8601Duration))
        {
            return true;
        }

        // A leading minus gets its own message; a minus elsewhere, as in P1Y-2M, fails below as a
        // malformed duration.
        if (iso8601Duration.StartsWith('-'))
        {
            context.AddFailure(propertyName, "Must be positive");
            return false;
        }

        if (iso8601Duration.Contains('-'))
        {
            context.AddFailure(propertyName, string.Format(DurationNotValidMessage, propertyName));
            return false;
        }

        var parseResult = PeriodPattern.NormalizingIso.Parse(iso8601Duration);

        if (parseResult.Success)
        {
            // The TimeSpan is set only on success and stays null on every failure path.
            timeSpanDuration = parseResult.Value.ToTimeSpan();
        }
        else
        {
            context.AddFailure(propertyName, string.Format(DurationNotValidMessage, propertyName));
        }

        return parseResult.Success;
    }

    public static bool IsValidIso8601Duration(string? iso8601Duration)
    {
        if (string.IsNullOrWhiteSpace(iso8601Duration))
        {
            return true;
        }

        // Unlike ValidateIso8601Duration, this rejects any minus sign without saying why.
        if (iso8601Duration.Contains('-'))
        {
            return false;
        }

        var parseResult = PeriodPattern.NormalizingIso.Parse(iso8601Duration);

        return parseResult.Success;
    }

    /// <summary>
    /// Years and months have no fixed length; they count as 365 and 30 days.
    /// </summary>
    private static TimeSpan ToTimeSpan(this Period period) =>
        (new PeriodBuilder(period) { Years = 0, Months = 0 }.Build().ToDuration()
         + Duration.FromDays(365L * period.Years + 30L * period.Months)).ToTimeSpan();

    private static string FormatIso(this Period period)
    {
        // Periods whose Ticks exceed the limit give an empty string instead of formatted text.
        if (period.Ticks > SafeOverflowLongMaxValue)
        {
            return string.Empty;
        }

        return PeriodPattern.NormalizingIso.Format(period);
    }
}
