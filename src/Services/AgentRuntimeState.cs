/*
 * Holds the worker's current phase, last heartbeat, last error and a bounded log of recent
 * activity, all behind one lock so threads can update it while Snapshot reads a consistent view.
 * Heartbeats and completed requests add to the log, while an error is kept only as its latest
 * message until the next heartbeat clears it.
 */
using System;
using System.Collections.Generic;

namespace AIWorkerService.Services;

/// <summary>
/// Keeps a small amount of operational state so the embedded worker can be diagnosed
/// without mixing recovery details into request execution.
/// </summary>
public sealed class AgentRuntimeState
{
    private readonly object _lock = new();
    private readonly Queue<WorkerActivityEvent> _activity = new();
    /// <summary>
    /// Once the log holds more than this many events, the oldest are dropped so memory stays
    /// bounded.
    /// </summary>
    private const int MaximumActivityEvents = 240;
    private string _phase = "Starting";
    private int? _assignmentId;
    private int? _requestId;
    private DateTime? _lastHeartbeatAt;
    private string? _lastError;

    /// <summary>
    /// The ids are replaced along with the phase, so leaving them out resets them to null rather
    /// than keeping earlier values.
    /// </summary>
    public void SetPhase(string phase, int? assignmentId = null, int? requestId = null)
    {
        lock (_lock)
        {
            _phase = phase;
            _assignmentId = assignmentId;
            _requestId = requestId;
        }
    }

    public void RecordHeartbeat()
    {
        lock (_lock)
        {
            _lastHeartbeatAt = DateTime.UtcNow;
            // A successful heartbeat clears any earlier error message.
            _lastError = null;
            AddActivity("heartbeat", _lastHeartbeatAt.Value);
        }
    }

    public void RecordCompletedRequest(int requestId)
    {
        lock (_lock)
        {
            AddActivity("completed", DateTime.UtcNow, requestId);
        }
    }

    public void RecordError(Exception exception)
    {
        lock (_lock)
        {
            _lastError = exception.Message;
        }
    }

    public object Snapshot()
    {
        lock (_lock)
        {
            return new
            {
                Phase = _phase,
                AssignmentId = _assignmentId,
                RequestId = _requestId,
                LastHeartbeatAt = _lastHeartbeatAt,
                LastError = _lastError,
                Activity = _activity.ToArray()
            };
        }
    }

    /// <summary>
    /// Callers must already hold _lock. With 240 events stored, adding a 241st removes the oldest,
    /// leaving 240.
    /// </summary>
    private void AddActivity(string type, DateTime occurredAt, int? requestId = null)
    {
        _activity.Enqueue(new WorkerActivityEvent(occurredAt, type, requestId));
        while (_activity.Count > MaximumActivityEvents)
        {
            _activity.Dequeue();
        }
    }

    private sealed record WorkerActivityEvent(DateTime OccurredAt, string Type, int? RequestId);
}
