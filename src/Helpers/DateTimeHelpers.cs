/*
 * Lazily yields each calendar date at midnight from start through end, inclusive.
 */
namespace dalrimex.Core.Helpers;

public static class DateTimeHelpers
{
    public static IEnumerable<DateTime> EachDay(DateTime start, DateTime end)
    {
        var day = start.Date;
        while (day.Date <= end.Date)
        {
            yield return day;
            day = day.AddDays(1);
        }
    }
}
