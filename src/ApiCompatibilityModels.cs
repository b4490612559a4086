/*
 * Immutable records that carry prompts, settings and flags; the image and audio records fill in
 * defaults such as 512 by 512 pixels, 20 steps or 10 seconds when omitted.
 */
namespace AIWorkerService;

public sealed record LinkAccountRequest(string ApiKey);

public sealed record TestModelRequest(string Prompt);

public sealed record TestImageRequest(
    string Prompt,
    string? NegativePrompt = null,
    int Width = 512,
    int Height = 512,
    int Steps = 20,
    long? Seed = null);

public sealed record TestAudioRequest(
    string Prompt,
    string? NegativePrompt = null,
    decimal DurationSeconds = 10m,
    long? Seed = null);

public sealed record AcceptTermsRequest(bool Accepted, string Version);
