/*
 * Runtime contract that checks whether a model is available and runs an assignment against it,
 * both cancellable.
 */
using AIWorkerService.Contracts;

namespace AIWorkerService.Services;

public interface IInferenceRunner
{
    string RuntimeName { get; }
    Task<bool> IsModelAvailableAsync(LocalModelOptions model, CancellationToken cancellationToken);
    Task<InferenceResult> RunAsync(LocalModelOptions model, WorkEnvelope assignment, CancellationToken cancellationToken);
}
