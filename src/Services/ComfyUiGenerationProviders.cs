using System.Buffers.Binary;
using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;
using static AIWorkerService.Services.ComfyUiImageGenerationProvider;

namespace AIWorkerService.Services;

public sealed record ImageGenerationRequest(string Prompt, string? NegativePrompt, int Width, int Height, int Steps, long? Seed, int Count);

public sealed record GeneratedImage(string ContentType, string FileName, int Width, int Height, byte[] Content);

public sealed record ImageGenerationResult(string RuntimeName, string PromptId, long Seed, long DurationMs, IReadOnlyList<GeneratedImage> Images);

public sealed record AudioGenerationRequest(string Prompt, string? NegativePrompt, decimal DurationSeconds, long? Seed, int Count);

public sealed record GeneratedAudio(string ContentType, string FileName, byte[] Content);

public sealed record AudioGenerationResult(string RuntimeName, string PromptId, long Seed, long DurationMs, IReadOnlyList<GeneratedAudio> Audio);

/// <summary>
/// Text to image through ComfyUI's standard checkpoint, sampler and decoder graph.
/// </summary>
public sealed class ComfyUiImageGenerationProvider(
    ComfyUiRuntimeManager runtimeManager,
    ComfyUiClient client,
    IOptions<ComfyUiOptions> options)
{
    private static readonly byte[] _pngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    public async Task<ImageGenerationResult> GenerateAsync(ImageGenerationRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Prompt))
        {
            throw new ArgumentException("A prompt is required.", nameof(request));
        }

        if (request.Width is < 64 or > 2048 || request.Height is < 64 or > 2048 || request.Width % 8 != 0 || request.Height % 8 != 0)
        {
            throw new ArgumentException("Width and height must be multiples of 8 between 64 and 2048.", nameof(request));
        }

        if (request.Steps is < 1 or > 150 || request.Count is < 1 or > 4)
        {
            throw new ArgumentException("Steps must be between 1 and 150 and the count between 1 and 4.", nameof(request));
        }

        await runtimeManager.EnsureReadyAsync(cancellationToken);
        var seed = request.Seed ?? Random.Shared.NextInt64(0, 1L << 48);
        var stopwatch = Stopwatch.StartNew();
        var graph = new JsonObject
        {
            ["1"] = Node("CheckpointLoaderSimple", new() { ["ckpt_name"] = options.Value.ImageCheckpoint }),
            ["2"] = Node("CLIPTextEncode", new() { ["text"] = request.Prompt.Trim(), ["clip"] = Link("1", 1) }),
            ["3"] = Node("CLIPTextEncode", new() { ["text"] = request.NegativePrompt ?? string.Empty, ["clip"] = Link("1", 1) }),
            ["4"] = Node("EmptyLatentImage", new() { ["width"] = request.Width, ["height"] = request.Height, ["batch_size"] = request.Count }),
            ["5"] = Sampler(seed, request.Steps, 7, model: Link("1", 0), positive: Link("2", 0), negative: Link("3", 0), latent: Link("4", 0)),
            ["6"] = Node("VAEDecode", new() { ["samples"] = Link("5", 0), ["vae"] = Link("1", 2) }),
            ["7"] = Node("SaveImage", new() { ["filename_prefix"] = "AIWorkerService", ["images"] = Link("6", 0) })
        };

        var promptId = await client.QueuePromptAsync(graph, cancellationToken);
        var history = await client.WaitForHistoryAsync(promptId, cancellationToken);
        var images = new List<GeneratedImage>();
        foreach (var (fileName, contentType, content) in await client.GetOutputsAsync(history, "images", cancellationToken))
        {
            // Width and height come from the PNG header, so the result reports what was written.
            if (content.Length < 24 || !content.AsSpan(0, 8).SequenceEqual(_pngSignature))
            {
                throw new InvalidDataException($"ComfyUI output '{fileName}' is not a PNG image.");
            }

            images.Add(new GeneratedImage(
                contentType,
                fileName,
                BinaryPrimitives.ReadInt32BigEndian(content.AsSpan(16, 4)),
                BinaryPrimitives.ReadInt32BigEndian(content.AsSpan(20, 4)),
                content));
        }

        return new ImageGenerationResult("ComfyUI", promptId, seed, stopwatch.ElapsedMilliseconds, images);
    }

    internal static JsonObject Node(string classType, JsonObject inputs)
        => new() { ["class_type"] = classType, ["inputs"] = inputs };

    internal static JsonArray Link(string nodeId, int output) => [nodeId, output];

    internal static JsonObject Sampler(long seed, int steps, double cfg, JsonArray model, JsonArray positive, JsonArray negative, JsonArray latent)
        => Node("KSampler", new()
        {
            ["seed"] = seed,
            ["steps"] = steps,
            ["cfg"] = cfg,
            ["sampler_name"] = "euler",
            ["scheduler"] = "normal",
            ["denoise"] = 1.0,
            ["model"] = model,
            ["positive"] = positive,
            ["negative"] = negative,
            ["latent_image"] = latent
        });
}

/// <summary>
/// Text to audio through ComfyUI's Stable Audio graph.
/// </summary>
public sealed class ComfyUiAudioGenerationProvider(
    ComfyUiRuntimeManager runtimeManager,
    ComfyUiClient client,
    IOptions<ComfyUiOptions> options)
{
    public async Task<AudioGenerationResult> GenerateAsync(AudioGenerationRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Prompt))
        {
            throw new ArgumentException("A prompt is required.", nameof(request));
        }

        if (request.DurationSeconds is <= 0 or > 47 || request.Count is < 1 or > 4)
        {
            throw new ArgumentException("The duration must be above 0 and at most 47 seconds, and the count between 1 and 4.", nameof(request));
        }

        await runtimeManager.EnsureReadyAsync(cancellationToken);
        var seed = request.Seed ?? Random.Shared.NextInt64(0, 1L << 48);
        var stopwatch = Stopwatch.StartNew();
        var graph = new JsonObject
        {
            ["1"] = Node("CheckpointLoaderSimple", new() { ["ckpt_name"] = options.Value.AudioCheckpoint }),
            ["2"] = Node("CLIPLoader", new() { ["clip_name"] = options.Value.AudioTextEncoder, ["type"] = "stable_audio" }),
            ["3"] = Node("CLIPTextEncode", new() { ["text"] = request.Prompt.Trim(), ["clip"] = Link("2", 0) }),
            ["4"] = Node("CLIPTextEncode", new() { ["text"] = request.NegativePrompt ?? string.Empty, ["clip"] = Link("2", 0) }),
            ["5"] = Node("EmptyLatentAudio", new() { ["seconds"] = request.DurationSeconds, ["batch_size"] = request.Count }),
            ["6"] = Sampler(seed, 50, 5, model: Link("1", 0), positive: Link("3", 0), negative: Link("4", 0), latent: Link("5", 0)),
            ["7"] = Node("VAEDecodeAudio", new() { ["samples"] = Link("6", 0), ["vae"] = Link("1", 2) }),
            ["8"] = Node("SaveAudio", new() { ["filename_prefix"] = "AIWorkerService/audio", ["audio"] = Link("7", 0) })
        };

        var promptId = await client.QueuePromptAsync(graph, cancellationToken);
        var history = await client.WaitForHistoryAsync(promptId, cancellationToken);
        var audio = (await client.GetOutputsAsync(history, "audio", cancellationToken))
            .Select(file => new GeneratedAudio(file.ContentType, file.FileName, file.Content))
            .ToList();
        return new AudioGenerationResult("ComfyUI", promptId, seed, stopwatch.ElapsedMilliseconds, audio);
    }
}
