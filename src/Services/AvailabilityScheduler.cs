/*
 * Decides whether a worker may take work right now from its schedule, checking status first, then
 * per-time-zone date exceptions, then weekly local-time windows. Enabled windows are grouped by
 * time zone so each group is judged against its own local clock, and the first group that admits
 * the current moment makes the worker available. Overnight windows are attributed to the day they
 * started on.
 */
using AIWorkerService.Contracts;

namespace AIWorkerService.Services;

public sealed class AvailabilityScheduler
{
    /// <summary>
    /// The out value is always one minute after utcNow, whatever the result. Windows.Count is
    /// tested before the enabled filter, so a schedule whose windows are all disabled yields false,
    /// not true.
    /// </summary>
    public bool IsAvailable(WorkerScheduleResponse? schedule, DateTime utcNow, out DateTime? nextEvaluationUtc)
    {
        nextEvaluationUtc = utcNow.AddMinutes(1);
        if (schedule == null)
        {
            return false;
        }

        if (schedule.Status is "Disabled" or "Paused" or "Draining")
        {
            return false;
        }

        if (schedule.Windows.Count == 0)
        {
            return true;
        }

        foreach (var group in schedule.Windows
                     .Where(window => window.IsEnabled)
                     .GroupBy(window => window.TimeZoneId))
        {
            // Unknown or invalid zone ids drop that whole group of windows rather than failing the
            // call.
            if (!TryGetTimeZone(group.Key, out var timeZone))
            {
                continue;
            }

            var localNow = TimeZoneInfo.ConvertTimeFromUtc(utcNow, timeZone);
            // Exceptions are matched on the date in this group's zone, and a match replaces all of
            // the group's weekly windows for that day.
            var exception = schedule.Exceptions.FirstOrDefault(item => item.ExceptionDate.Date == localNow.Date);
            if (exception != null)
            {
                // An available exception without both times grants nothing, so the group is
                // skipped.
                if (!exception.IsAvailable
                    || exception.StartLocalTime == null
                    || exception.EndLocalTime == null)
                {
                    continue;
                }

                if (IsInsideWindow(localNow.TimeOfDay, exception.StartLocalTime.Value, exception.EndLocalTime.Value))
                {
                    return true;
                }

                continue;
            }

            foreach (var window in group)
            {
                // The part of a window after midnight belongs to the day the window started on.
                var windowStart = window.StartLocalTime > window.EndLocalTime && localNow.TimeOfDay < window.EndLocalTime
                    ? localNow.AddDays(-1)
                    : localNow;
                if (window.ValidFrom.HasValue
                    && windowStart.Date < window.ValidFrom.Value.Date)
                {
                    continue;
                }

                if (window.ValidUntil.HasValue
                    && windowStart.Date > window.ValidUntil.Value.Date)
                {
                    continue;
                }

                // DayOfWeek counts from Sunday as 0. For a Friday 22:00–02:00 window at Saturday
                // 01:00, windowStart falls on Friday, so the Friday window matches.
                if ((byte)windowStart.DayOfWeek != window.DayOfWeek)
                {
                    continue;
                }

                if (IsInsideWindow(localNow.TimeOfDay, window.StartLocalTime, window.EndLocalTime))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Start is inclusive and end exclusive. When start is after end the window wraps midnight: for
    /// 22:00–02:00, 23:00 and 01:00 are inside while 03:00 is not. Equal start and end admit
    /// nothing.
    /// </summary>
    private static bool IsInsideWindow(TimeSpan current, TimeSpan start, TimeSpan end)
    {
        return start <= end
            ? current >= start && current < end
            : current >= start || current < end;
    }

    private static bool TryGetTimeZone(string timeZoneId, out TimeZoneInfo timeZone)
    {
        try
        {
            timeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            return true;
        }
        catch (TimeZoneNotFoundException)
        {
            // The Utc value only fills the out parameter, and the caller ignores it on false.
            timeZone = TimeZoneInfo.Utc;
            return false;
        }
        catch (InvalidTimeZoneException)
        {
            timeZone = TimeZoneInfo.Utc;
            return false;
        }
    }
}
