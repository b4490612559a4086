/*
 * Checks model download and model tests through each inference runtime, managed llama.cpp start
 * and stop, runtime name resolution and catalogue-to-runtime mapping. Runtime stubs run on their
 * own ports, and their URLs go into the host's settings. ManagedLlamaHost lets the worker start
 * the llama-server stub itself, InstallLlamaModel puts the model file where model 2 looks for it,
 * and AnswerAsync sends a test prompt and requires 200.
 */
using System.Net;
using System.Net.Http.Json;
using AIWorkerService.Configuration;
using AIWorkerService.Contracts;
using AIWorkerService.Services;
using Microsoft.Extensions.Options;

namespace AIWorkerService.Tests;

public sealed class RuntimeTests
{
    [Theory]
    [InlineData("tinyllama", HttpStatusCode.OK)]
    [InlineData("another-model", HttpStatusCode.BadGateway)]
    public async Task Ollama_model_download_pulls_it_or_reports_the_runtimes_error(string known, HttpStatusCode expected)
    {
        using var central = Stub.Central();
        // The Ollama stub knows only the given name, so pulling model 1 succeeds for tinyllama;
        // otherwise the runtime's own error comes back as 502.
        using var ollama = Stub.Start("ollama.py", "--port", "{port}", "--known", known);
        using var host = new WorkerHost(central, new() { ["Ollama:BaseUrl"] = ollama.Url });
        await host.LinkAsync();

        var response = await host.Admin.PostAsync("/local-api/models/1/download", null);

        Assert.Equal(expected, response.StatusCode);
        Assert.Contains(expected == HttpStatusCode.OK ? "Installed" : "file does not exist", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Model_test_answers_through_each_runtime_and_refuses_bad_prompts()
    {
        using var central = Stub.Central("--artifact", Path.Combine(Stub.StubsDirectory, "ollama.py"));
        using var ollama = Stub.Start("ollama.py", "--port", "{port}", "--installed", "tinyllama");
        // The llama-server stub with an alias answers as the LM Studio runtime.
        using var lmStudio = Stub.Start("llama-server", "--port", "{port}", "--alias", "phi-3-mini");
        using var host = ManagedLlamaHost(central, new() { ["Ollama:BaseUrl"] = ollama.Url, ["LmStudio:BaseUrl"] = lmStudio.Url });
        await host.LinkAsync();

        // Answers name the model and count the prompt's words; the padded prompt arrives trimmed
        // to one word.
        Assert.Equal("tinyllama heard 1 words: Hi", await AnswerAsync(host, 1, " Hi "));
        Assert.Equal("phi-3-mini heard 1 words: Hi", await AnswerAsync(host, 3, "Hi"));
        // Model 2 runs on llama.cpp and has no model file yet, so its test is a 409.
        Assert.Equal(HttpStatusCode.Conflict, (await TestAsync(host, 2, "Hi")).StatusCode);
        var modelFile = InstallLlamaModel(host);
        // Once the file is in place the server loads it, and the reply carries the file name and
        // byte size.
        Assert.Contains($"loaded ollama.py, {new FileInfo(modelFile).Length} bytes", await AnswerAsync(host, 2, "Hi"));
        var processId = LlamaCpp(await host.DashboardAsync()).GetProperty("processId").GetInt32();
        await AnswerAsync(host, 2, "Again");
        // The second prompt must reuse the same server process rather than start another.
        Assert.Equal(processId, LlamaCpp(await host.DashboardAsync()).GetProperty("processId").GetInt32());

        // A blank prompt and one of 20,001 characters are bad requests; an unknown model is 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await TestAsync(host, 1, " ")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await TestAsync(host, 1, new string('a', 20001))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await TestAsync(host, 99, "Hi")).StatusCode);
    }

    [Fact]
    public async Task Llama_cpp_stop_ends_the_server_it_started()
    {
        using var central = Stub.Central("--artifact", Path.Combine(Stub.StubsDirectory, "ollama.py"));
        using var host = ManagedLlamaHost(central);
        await host.LinkAsync();
        InstallLlamaModel(host);
        await AnswerAsync(host, 2, "Hi");
        // A prompt starts the managed server; its process id comes from the dashboard.
        var process = System.Diagnostics.Process.GetProcessById(LlamaCpp(await host.DashboardAsync()).GetProperty("processId").GetInt32());

        var stopped = WorkerHost.Json(await host.Admin.PostAsync("/local-api/runtimes/llama.cpp/stop", null));

        Assert.False(stopped.GetProperty("isRunning").GetBoolean());
        // Stop must end the process the worker started, not only mark it stopped.
        Assert.True(process.HasExited);
        // Restart is not a route and gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Admin.PostAsync("/local-api/runtimes/llama.cpp/restart", null)).StatusCode);
    }

    [Fact]
    public void Runtime_names_resolve_from_spelling_variants_only()
    {
        // Only Ollama and LM Studio runners are registered, so llama.cpp cannot resolve.
        var resolver = new InferenceRunnerResolver([
            new OllamaInferenceRunner(new OllamaClient(new HttpClient())),
            new LmStudioInferenceRunner(new HttpClient(), Options.Create(new LmStudioOptions()))
        ]);

        // Resolution ignores case, surrounding spaces and hyphens, mapping each spelling to its
        // canonical runtime name; null normalises to empty.
        Assert.Equal("Ollama", resolver.Resolve("OLLAMA").RuntimeName);
        Assert.Equal("LM Studio", resolver.Resolve(" lm-studio ").RuntimeName);
        Assert.Equal("llama.cpp", RuntimeNames.Normalize("Llama-CPP"));
        Assert.Equal("ComfyUI", RuntimeNames.Normalize("comfy ui"));
        Assert.Equal("vLLM", RuntimeNames.Normalize(" vLLM "));
        Assert.Equal("", RuntimeNames.Normalize(null));
        // An unregistered runtime throws, and the message lists the runtimes that are available.
        var unknown = Assert.Throws<InvalidOperationException>(() => resolver.Resolve("llama.cpp"));
        Assert.Contains("Available runtimes: Ollama, LM Studio", unknown.Message);
    }

    [Fact]
    public void Catalogue_artifacts_map_to_runtime_models()
    {
        LocalModelOptions? Map(string artifactUri) => CatalogueModelMapper.ToLocalModel(
            new ModelCatalogueItem(7, "key", "Name", "gguf", "Q4", 7_000_000_000, 4096, 8192, artifactUri, "1"));

        // The llamacpp+s3 scheme keeps only the last segment of the decoded path, so
        // models/sub/qwen-7b.gguf gives model name qwen-7b and path qwen-7b.gguf.
        var llama = Map("llamacpp+s3://models%2Fsub%2Fqwen-7b.gguf")!;
        Assert.Equal(("llama.cpp", "qwen-7b", "qwen-7b.gguf"), (llama.RuntimeName, llama.LocalModelName, llama.ModelPath));
        // The size and RAM estimates come from the catalogue item's numbers: 4.9 GB and 8 GB here.
        Assert.Equal((4.9m, 8m), (llama.EstimatedSizeGb!.Value, llama.MinimumSystemRamGb!.Value));
        // Schemes match case-insensitively, and %3A decodes to a colon in the Ollama tag.
        Assert.Equal(("Ollama", "llama3:8b"), (Map("OLLAMA://llama3%3A8b")!.RuntimeName, Map("OLLAMA://llama3%3A8b")!.LocalModelName));
        Assert.Equal("llama.cpp", Map("llamacpp://tiny")!.RuntimeName);
        Assert.Equal("LM Studio", Map("lmstudio://phi")!.RuntimeName);
        Assert.Equal("ComfyUI", Map("comfyui://sd15")!.RuntimeName);
        // An unsupported scheme, a blank name, a path ending in a separator and an empty URI each
        // map to no model.
        Assert.Null(Map("vllm://model"));
        Assert.Null(Map("ollama://  "));
        Assert.Null(Map("llamacpp+s3://models%2F"));
        Assert.Null(Map(""));
    }

    private static WorkerHost ManagedLlamaHost(Stub central, Dictionary<string, string?>? settings = null)
    {
        settings ??= [];
        // Adds to the caller's dictionary, so runtime URLs passed in stay alongside the llama.cpp
        // keys.
        settings["LlamaCpp:Managed"] = "true";
        settings["LlamaCpp:ExecutablePath"] = Path.Combine(Stub.StubsDirectory, "llama-server");
        // The managed server listens on a loopback port from Stub.FreePort, chosen for each host.
        settings["LlamaCpp:BaseUrl"] = $"http://127.0.0.1:{Stub.FreePort()}/";
        return new WorkerHost(central, settings);
    }

    /// <summary>
    /// Puts the catalogue's llama.cpp artifact (the stand-in serves stubs/ollama.py) into the
    /// default model directory.
    /// </summary>
    private static string InstallLlamaModel(WorkerHost host)
    {
        var modelFile = Path.Combine(host.StateDirectory, "models", "ollama.py");
        Directory.CreateDirectory(Path.GetDirectoryName(modelFile)!);
        // File.Copy without overwrite throws if the file exists, so call this once per host.
        File.Copy(Path.Combine(Stub.StubsDirectory, "ollama.py"), modelFile);
        return modelFile;
    }

    private static System.Text.Json.JsonElement LlamaCpp(System.Text.Json.JsonElement dashboard)
        => dashboard.GetProperty("runtimes").GetProperty("llamaCpp");

    private static Task<HttpResponseMessage> TestAsync(WorkerHost host, int modelId, string prompt)
        => host.Admin.PostAsJsonAsync($"/local-api/models/{modelId}/test", new { prompt });

    private static async Task<string?> AnswerAsync(WorkerHost host, int modelId, string prompt)
    {
        var response = await TestAsync(host, modelId, prompt);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return WorkerHost.Json(response).GetProperty("answer").GetString();
    }
}
