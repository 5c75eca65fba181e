using System;
using System.Collections.Generic;
using System.Globalization;

public sealed class CapacityOverride
{
    public string Center,Day;
    public decimal Minutes;
}
public sealed class CapacityRequest
{
    public string StartDay,EndDay;
    public bool Saturday,Sunday;
    /// <summary>
    /// Default of 480 minutes is an eight-hour working day.
    /// </summary>
    public decimal DailyMinutes=480m;
    public List<CapacityOverride> Overrides=new List<CapacityOverride>();
    public Dictionary<string,decimal> JobMinutes=new Dictionary<string,decimal>();
}
public sealed class CapacitySlice
{
    public string Job,Center,Day;
    public decimal Minutes;
}
public sealed class CapacityDay
{
    public string Center,Day;
    public decimal Used,Capacity;
    /// <summary>
    /// Negative when a day is booked beyond its capacity.
    /// </summary>
    public decimal Free{get{return Capacity-Used;}}
}
public sealed class CapacityJob
{
    public string Job,Product,Center,DueDay,FirstDay,LastDay;
    public decimal Estimated,Scheduled,Remaining;
    public bool Late;
}
public sealed class CapacityReport
{
    public string StartDay,EndDay,Fingerprint;
    public DateTime CalculatedUtc;
    public long Revision;
    public int CalendarVersion,OpenJobs,SelectedJobs;
    public bool Saturday,Sunday;
    public decimal DailyMinutes;
    public List<CapacityJob> Jobs=new List<CapacityJob>();
    public List<CapacitySlice> Slices=new List<CapacitySlice>();
    public List<CapacityDay> Days=new List<CapacityDay>();
}
public static class CapacityCalendar
{
    public static string Day(DateTime value)
    {
        // Invariant culture keeps day keys sortable and equal across machine locales.
        return value.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
    }
    public static DateTime Parse(string text)
    {
        DateTime value;
        // Exactly ten characters, so forms such as single-digit months are refused.
        if(text==null||text.Length!=10||!DateTime.TryParseExact(text,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out value))throw new ArgumentException("Kapasite tarihi yyyy-AA-gg biçiminde olmalı.");
        return value;
    }
    public static string Display(string text)
    {
        // Empty or null days show as a dash; display uses the current culture.
        return string.IsNullOrEmpty(text)?"—":Parse(text).ToString("dd.MM.yyyy");
    }
}
public sealed class CapacityPageReference
{
    public CapacityRequest Request;
}
