using System;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace ContratsGages;

/// <summary>
/// The presentation of the game time as day, month and year. The deadlines of the notices stay in absolute game
/// hours; only the display changes.
/// </summary>
public static class GameDate
{
    private static readonly string[] Months = ["January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December"];

    public static string Format(IGameCalendar cal, double totalHours, string lang = null)
    {
        // A calendar reporting zero hours a day falls back to 24; a month is at least one day
        // long.
        float hpd = cal.HoursPerDay > 0 ? cal.HoursPerDay : 24;
        int dpm = Math.Max(1, cal.DaysPerMonth);
        // A year is 12 months of DaysPerMonth days; negative hours count as 0. With 24 hours and 9
        // days a month, 3000 hours is day 125: year 1, February, day 9.
        int year = (int)(Math.Max(0, totalHours) / hpd / (dpm * 12));
        int monthOfYear = Math.Clamp((int)(Math.Max(0, totalHours) / hpd) % (dpm * 12) / dpm, 0, 11);
        int day = (int)(Math.Max(0, totalHours) / hpd) % dpm + 1;
        string monthName = L.Game(lang, "month-" + Months[monthOfYear]);
        return L.In(lang, "date-format", day, monthName, year);
    }

    /// <summary>Separation in game time, as a relative phrase in hours or days.</summary>
    public static string Relative(IGameCalendar cal, double fromHours, double toHours, string lang = null)
    {
        float hpd = cal.HoursPerDay > 0 ? cal.HoursPerDay : 24;
        double delta = toHours - fromHours;
        double magnitude = Math.Abs(delta);
        bool future = delta >= 0;
        // Under one hour is "soon" or "just now"; a zero delta counts as future.
        if (magnitude < 1)
        {
            return L.In(lang, future ? "time-soon" : "time-justnow");
        }
        if (magnitude < hpd)
        {
            int hours = (int)Math.Round(magnitude);
            return L.In(lang, future ? "time-in-hours" : "time-ago-hours", hours);
        }
        // Math.Round rounds halves to even: 36 hours at 24 a day gives 2 days, and so does 60.
        int days = (int)Math.Round(magnitude / hpd);
        return L.In(lang, future ? "time-in-days" : "time-ago-days", days);
    }

    /// <summary>Hours of game time from days.</summary>
    public static double DaysToHours(IGameCalendar cal, double days) => days * (cal.HoursPerDay > 0 ? cal.HoursPerDay : 24);
}
