using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using AIWorkerService.Contracts;

namespace AIWorkerService.Services;

/// <summary>
/// Runs chat completions against a server that speaks the OpenAI API (llama.cpp, LM Studio).
/// </summary>
public abstract class OpenAiCompatibleInferenceRunner : IInferenceRunner
{
    private readonly HttpClient _httpClient;
    private readonly int _defaultMaximumOutputTokens;

    protected OpenAiCompatibleInferenceRunner(HttpClient httpClient, int defaultMaximumOutputTokens)
    {
        _httpClient = httpClient;
        _defaultMaximumOutputTokens = defaultMaximumOutputTokens;
    }

    public abstract string RuntimeName { get; }

    public virtual async Task<bool> IsModelAvailableAsync(LocalModelOptions model, CancellationToken cancellationToken)
    {
        try
        {
            var models = await _httpClient.GetFromJsonAsync<JsonElement>("v1/models", cancellationToken);
            return models.GetProperty("data").EnumerateArray()
                .Any(item => string.Equals(item.GetProperty("id").GetString(), model.LocalModelName, StringComparison.OrdinalIgnoreCase));
        }
        catch (HttpRequestException)
        {
            // An unreachable server has no model available.
            return false;
        }
    }

    public virtual async Task<InferenceResult> RunAsync(LocalModelOptions model, WorkEnvelope assignment, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        using var response = await _httpClient.PostAsJsonAsync("v1/chat/completions", new
        {
            model = model.LocalModelName,
            messages = ReadMessages(assignment.PromptJson),
            max_tokens = _defaultMaximumOutputTokens,
            stream = false
        }, cancellationToken);
        await AgentApiClient.EnsureSuccessAsync(response, RuntimeName, cancellationToken);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
        stopwatch.Stop();

        var choice = body.GetProperty("choices")[0];
        var content = choice.GetProperty("message").GetProperty("content").GetString() ?? string.Empty;
        int? promptTokens = null, outputTokens = null;
        if (body.TryGetProperty("usage", out var usage))
        {
            promptTokens = usage.TryGetProperty("prompt_tokens", out var prompt) ? prompt.GetInt32() : null;
            outputTokens = usage.TryGetProperty("completion_tokens", out var completion) ? completion.GetInt32() : null;
        }

        return CreateResult(
            content,
            choice.TryGetProperty("finish_reason", out var finish) ? finish.GetString() : null,
            promptTokens,
            outputTokens,
            stopwatch.ElapsedMilliseconds);
    }

    /// <summary>
    /// Reads chat messages from a prompt payload of the form {"prompt": "..."} or
    /// {"messages": [{"role": ..., "content": ...}]}.
    /// </summary>
    internal static JsonArray ReadMessages(string promptJson)
    {
        var prompt = JsonNode.Parse(promptJson) as JsonObject
            ?? throw new InvalidOperationException("The prompt payload is not a JSON object.");
        if (prompt["messages"] is JsonArray messages)
        {
            return (JsonArray)messages.DeepClone();
        }

        var text = prompt["prompt"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidOperationException("The prompt payload holds neither a prompt nor messages.");
        }

        return [new JsonObject { ["role"] = "user", ["content"] = text }];
    }

    internal static InferenceResult CreateResult(string content, string? finishReason, int? promptTokens, int? outputTokens, long durationMs)
    {
        decimal? tokensPerSecond = outputTokens is > 0 && durationMs > 0
            ? Math.Round(outputTokens.Value * 1000m / durationMs, 2)
            : null;
        return new InferenceResult(
            JsonSerializer.SerializeToElement(new { content }),
            finishReason,
            promptTokens,
            outputTokens,
            durationMs,
            tokensPerSecond);
    }
}
