using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AIWorkerService.Services;

/// <summary>
/// Typed client for the Ollama HTTP API; every path is relative to the configured base address.
/// </summary>
public sealed class OllamaClient(HttpClient httpClient)
{
    public async Task<IReadOnlyList<string>> GetModelNamesAsync(CancellationToken cancellationToken)
    {
        var tags = await httpClient.GetFromJsonAsync<JsonElement>("api/tags", cancellationToken);
        return tags.GetProperty("models").EnumerateArray()
            .Select(model => model.GetProperty("name").GetString() ?? string.Empty)
            .ToList();
    }

    public async Task PullAsync(string modelName, CancellationToken cancellationToken)
    {
        using var response = await httpClient.PostAsJsonAsync("api/pull", new { model = modelName, stream = false }, cancellationToken);
        await AgentApiClient.EnsureSuccessAsync(response, "Ollama", cancellationToken);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
        var status = body.TryGetProperty("status", out var value) ? value.GetString() : null;
        if (status != "success")
        {
            throw new InvalidOperationException($"Ollama did not finish pulling '{modelName}': {status ?? body.ToString()}");
        }
    }

    public async Task<JsonElement> ChatAsync(string modelName, JsonArray messages, CancellationToken cancellationToken)
    {
        using var response = await httpClient.PostAsJsonAsync("api/chat", new { model = modelName, messages, stream = false }, cancellationToken);
        await AgentApiClient.EnsureSuccessAsync(response, "Ollama", cancellationToken);
        return await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
    }
}

public sealed class OllamaModelManager(OllamaClient client)
{
    public Task DownloadAsync(string modelName, CancellationToken cancellationToken)
        => client.PullAsync(modelName, cancellationToken);
}
