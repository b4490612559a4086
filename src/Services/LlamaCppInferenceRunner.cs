/*
 * Runs inference through the OpenAI-compatible base runner and uses the runtime manager both to
 * check whether a model is installed and to prepare the model before each run.
 */
using AIWorkerService.Configuration;
using AIWorkerService.Contracts;
using Microsoft.Extensions.Options;

namespace AIWorkerService.Services;

public sealed class LlamaCppInferenceRunner(HttpClient httpClient, IOptions<LlamaCppOptions> options, LlamaCppRuntimeManager runtimeManager)
    : OpenAiCompatibleInferenceRunner(httpClient, options.Value.DefaultMaximumOutputTokens)
{
    private readonly LlamaCppOptions _options = options.Value;

    public override string RuntimeName => "llama.cpp";

    /// <summary>
    /// Only a managed setup asks the runtime manager whether the model is installed; otherwise the
    /// base runner's check decides.
    /// </summary>
    public override Task<bool> IsModelAvailableAsync(LocalModelOptions model, CancellationToken cancellationToken)
        => _options.Managed ? runtimeManager.IsModelInstalledAsync(model, cancellationToken) : base.IsModelAvailableAsync(model, cancellationToken);

    public override async Task<InferenceResult> RunAsync(LocalModelOptions model, WorkEnvelope assignment, CancellationToken cancellationToken)
    {
        // The runner calls this on every run, whatever the Managed setting, so any failure here
        // throws before the base runner sends a request.
        await runtimeManager.EnsureReadyAsync(model, cancellationToken);
        return await base.RunAsync(model, assignment, cancellationToken);
    }
}
