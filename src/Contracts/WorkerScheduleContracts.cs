/*
 * Shapes for a worker's weekly availability. A response pairs a status, which defaults to
 * "Offline", with recurring per-day windows and date-specific exceptions. The replace request
 * carries window inputs without ids, and a create request holds a single exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace AIWorkerService.Contracts;

public sealed class WorkerScheduleResponse
{
    public int WorkerId { get; set; }
    public string Status { get; set; } = "Offline";

    public List<WorkerScheduleWindow> Windows { get; set; } = [];

    public List<WorkerScheduleException> Exceptions { get; set; } = [];
}

public sealed class WorkerScheduleWindow
{
    public int WorkerScheduleId { get; set; }
    /// <summary>
    /// Unlike the input type, nothing here limits this to 0–6, so any byte is accepted.
    /// </summary>
    public byte DayOfWeek { get; set; }
    public TimeSpan StartLocalTime { get; set; }
    public TimeSpan EndLocalTime { get; set; }
    public bool IsEnabled { get; set; }
    public string ScheduleName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the host's local zone id, so an unset value depends on the machine running the
    /// code.
    /// </summary>
    public string TimeZoneId { get; set; } = TimeZoneInfo.Local.Id;
    public int Priority { get; set; }
    public DateTime? ValidFrom { get; set; }
    public DateTime? ValidUntil { get; set; }
}

public sealed class WorkerScheduleException
{
    public int WorkerScheduleExceptionId { get; set; }
    public DateTime ExceptionDate { get; set; }
    public bool IsAvailable { get; set; }
    /// <summary>
    /// Nullable, unlike the window times; nothing here requires start and end to be set together.
    /// </summary>
    public TimeSpan? StartLocalTime { get; set; }
    public TimeSpan? EndLocalTime { get; set; }
    public string? Reason { get; set; }
}

public sealed class ReplaceWorkerScheduleRequest
{
    public List<WorkerScheduleWindowInput> Windows { get; set; } = [];
}

public sealed class WorkerScheduleWindowInput
{
    /// <summary>
    /// Enforced only where DataAnnotations validation runs; nothing here checks that EndLocalTime
    /// follows StartLocalTime.
    /// </summary>
    [Range(0, 6)]
    public byte DayOfWeek { get; set; }

    public TimeSpan StartLocalTime { get; set; }

    public TimeSpan EndLocalTime { get; set; }

    public string ScheduleName { get; set; } = string.Empty;

    public string TimeZoneId { get; set; } = TimeZoneInfo.Local.Id;

    public bool IsEnabled { get; set; } = true;

    public int Priority { get; set; }

    public DateTime? ValidFrom { get; set; }

    public DateTime? ValidUntil { get; set; }
}

public sealed class CreateWorkerScheduleExceptionRequest
{
    public DateTime ExceptionDate { get; set; }

    public bool IsAvailable { get; set; }

    public TimeSpan? StartLocalTime { get; set; }

    public TimeSpan? EndLocalTime { get; set; }

    public string? Reason { get; set; }
}
