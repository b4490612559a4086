using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;

namespace AIWorkerService.Services;

/// <summary>
/// Typed client for ComfyUI's prompt queue: queue a graph, wait for its history entry and fetch
/// the files it wrote.
/// </summary>
public sealed class ComfyUiClient(HttpClient httpClient, IOptions<ComfyUiOptions> options)
{
    private readonly ComfyUiOptions _options = options.Value;

    public async Task<string> QueuePromptAsync(JsonObject graph, CancellationToken cancellationToken)
    {
        using var response = await httpClient.PostAsJsonAsync(
            "prompt", new { prompt = graph, client_id = "AIWorkerService" }, cancellationToken);
        await AgentApiClient.EnsureSuccessAsync(response, "ComfyUI", cancellationToken);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
        return body.GetProperty("prompt_id").GetString()
            ?? throw new InvalidOperationException("ComfyUI did not return a prompt id.");
    }

    /// <summary>
    /// Polls history/{id} until the prompt has an entry; an error status throws
    /// InvalidOperationException and GenerationTimeoutSeconds throws TimeoutException.
    /// </summary>
    public async Task<JsonElement> WaitForHistoryAsync(string promptId, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow.AddSeconds(_options.GenerationTimeoutSeconds);
        while (true)
        {
            var history = await httpClient.GetFromJsonAsync<JsonElement>($"history/{Uri.EscapeDataString(promptId)}", cancellationToken);
            if (history.ValueKind == JsonValueKind.Object && history.TryGetProperty(promptId, out var entry))
            {
                if (entry.TryGetProperty("status", out var status) &&
                    status.TryGetProperty("status_str", out var statusText) &&
                    statusText.GetString() == "error")
                {
                    throw new InvalidOperationException($"ComfyUI failed to run prompt {promptId}: {status.GetProperty("messages")}");
                }

                return entry;
            }

            if (DateTime.UtcNow >= deadline)
            {
                throw new TimeoutException($"ComfyUI did not finish prompt {promptId} within {_options.GenerationTimeoutSeconds} seconds.");
            }

            await Task.Delay(250, cancellationToken);
        }
    }

    /// <summary>
    /// Fetches every file that the history entry lists under outputKey ("images" or "audio").
    /// </summary>
    public async Task<IReadOnlyList<(string FileName, string ContentType, byte[] Content)>> GetOutputsAsync(
        JsonElement historyEntry, string outputKey, CancellationToken cancellationToken)
    {
        var files = new List<(string, string, byte[])>();
        foreach (var node in historyEntry.GetProperty("outputs").EnumerateObject())
        {
            if (!node.Value.TryGetProperty(outputKey, out var outputs))
            {
                continue;
            }

            foreach (var output in outputs.EnumerateArray())
            {
                var fileName = output.GetProperty("filename").GetString() ?? string.Empty;
                var query = $"filename={Uri.EscapeDataString(fileName)}" +
                    $"&subfolder={Uri.EscapeDataString(output.GetProperty("subfolder").GetString() ?? string.Empty)}" +
                    $"&type={Uri.EscapeDataString(output.GetProperty("type").GetString() ?? "output")}";
                files.Add((fileName, ContentTypeOf(fileName), await httpClient.GetByteArrayAsync($"view?{query}", cancellationToken)));
            }
        }

        return files;
    }

    private static string ContentTypeOf(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".webp" => "image/webp",
        ".wav" => "audio/wav",
        ".flac" => "audio/flac",
        ".mp3" => "audio/mpeg",
        ".ogg" or ".opus" => "audio/ogg",
        _ => "application/octet-stream"
    };
}
