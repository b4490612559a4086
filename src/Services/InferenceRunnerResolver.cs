/*
 * Indexes every registered inference runner by its normalized runtime name, matched without regard
 * to case, and returns the runner for a requested name or throws an error listing the configured
 * names.
 */
namespace AIWorkerService.Services;

public sealed class InferenceRunnerResolver
{
    private readonly IReadOnlyDictionary<string, IInferenceRunner> _runners;

    public InferenceRunnerResolver(IEnumerable<IInferenceRunner> runners)
    {
        // Two runners whose names normalize to the same key, ignoring case, make ToDictionary
        // throw during construction.
        _runners = runners.ToDictionary(runner => RuntimeNames.Normalize(runner.RuntimeName), StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyCollection<string> AvailableRuntimeNames => _runners.Keys.ToArray();

    public IInferenceRunner Resolve(string? runtimeName)
    {
        var normalized = RuntimeNames.Normalize(runtimeName);
        return _runners.TryGetValue(normalized, out var runner)
            ? runner
            : throw new InvalidOperationException(
                $"Inference runtime '{runtimeName}' is not configured. " +
                $"Available runtimes: {string.Join(", ", _runners.Keys)}.");
    }
}
