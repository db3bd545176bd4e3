/*
 * DTime wraps a DateTime as a reference type, so a missing time can be null, and converts it to
 * and from several text forms.
 */
using System;
using System.Globalization;

public class DTime
{
    private DateTime value_;
    public DateTime Value { get { return value_; } }

    public DTime(DateTime value)
    {
        value_ = value;
    }

    public static DTime Now { get { return new DTime(DateTime.Now); } }

    public static string ToTime(TimeSpan time)
    {
        // Hours are total hours, not wrapped at a day: 26 hours 5 minutes gives 26:05.
        return string.Format("{0}:{1:00}", (int)time.TotalHours, time.Minutes);
    }

    public static string ToMMddyyyyHHmmSS(DTime time, string separator)
    {
        return time == null ? "" : ToMMddyyyyHHmmSS(time.Value, separator);
    }

    public static string ToMMddyyyyHHmmSS(DateTime time, string separator)
    {
        // The separator is quoted as a literal, so "-" gives MM-dd-yyyy HH:mm:ss text in any
        // culture.
        return time.ToString("MM'" + separator + "'dd'" + separator + "'yyyy HH:mm:ss", CultureInfo.InvariantCulture);
    }

    // text form with no ',' or ':', as OutboxMessage writes it
    public static string ToTimeUID(DTime time)
    {
        // Ticks keep full precision and round-trip through FromTimeUID, but the DateTimeKind is
        // lost.
        return time.Value.Ticks.ToString(CultureInfo.InvariantCulture);
    }

    public static DTime FromTimeUID(string uid)
    {
        return new DTime(new DateTime(long.Parse(uid, CultureInfo.InvariantCulture)));
    }

    public static string ToSortUID(DTime time)
    {
        // Seconds precision only; the fixed-width digits sort as text in time order.
        return time.Value.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
    }

    public static DTime FromSortUID(string uid)
    {
        return new DTime(DateTime.ParseExact(uid, "yyyyMMddHHmmss", CultureInfo.InvariantCulture));
    }
}
