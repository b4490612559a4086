using System.Diagnostics;
using AIWorkerService.Contracts;

namespace AIWorkerService.Services;

public sealed class OllamaInferenceRunner(OllamaClient client) : IInferenceRunner
{
    public string RuntimeName => "Ollama";

    public async Task<bool> IsModelAvailableAsync(LocalModelOptions model, CancellationToken cancellationToken)
    {
        try
        {
            var names = await client.GetModelNamesAsync(cancellationToken);
            // Ollama lists an untagged pull as "name:latest".
            return names.Any(name =>
                string.Equals(name, model.LocalModelName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, model.LocalModelName + ":latest", StringComparison.OrdinalIgnoreCase));
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    public async Task<InferenceResult> RunAsync(LocalModelOptions model, WorkEnvelope assignment, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var body = await client.ChatAsync(
            model.LocalModelName,
            OpenAiCompatibleInferenceRunner.ReadMessages(assignment.PromptJson),
            cancellationToken);
        stopwatch.Stop();

        return OpenAiCompatibleInferenceRunner.CreateResult(
            body.GetProperty("message").GetProperty("content").GetString() ?? string.Empty,
            body.TryGetProperty("done_reason", out var reason) ? reason.GetString() : null,
            body.TryGetProperty("prompt_eval_count", out var prompt) ? prompt.GetInt32() : null,
            body.TryGetProperty("eval_count", out var output) ? output.GetInt32() : null,
            stopwatch.ElapsedMilliseconds);
    }
}
