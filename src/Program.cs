/*
 * Hosts the worker as an ASP.NET Core app: it binds configuration sections to validated options,
 * registers typed HTTP clients for the agent API and the local model and image backends, adds
 * shared singletons and three hosted services, then maps local HTTP endpoints. A middleware stops
 * state-changing /local-api calls that lack a fixed header. Static security and state setup runs
 * after Build but before RunAsync, so it is done before any hosted service starts.
 */
using System.Reflection;
using System;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using AIWorkerService;
using AIWorkerService.Diagnostics;
using AIWorkerService.Services;

var builder = WebApplication.CreateBuilder(args);

// Only the Agent section gets data-annotation checks; with ValidateOnStart, option validation
// failures surface when the host starts instead of at first use.
builder.Services.AddOptions<AgentOptions>()
    .Bind(builder.Configuration.GetSection("Agent"))
    .ValidateDataAnnotations()
    .ValidateOnStart();
builder.Services.AddOptions<ComfyUiOptions>()
    .Bind(builder.Configuration.GetSection("ComfyUi"))
    .ValidateOnStart();
builder.Services.AddOptions<LlamaCppOptions>()
    .Bind(builder.Configuration.GetSection("LlamaCpp"))
    .ValidateOnStart();
builder.Services.AddOptions<LmStudioOptions>()
    .Bind(builder.Configuration.GetSection("LmStudio"))
    .ValidateOnStart();
builder.Services.AddOptions<OllamaOptions>()
    .Bind(builder.Configuration.GetSection("Ollama"))
    .ValidateOnStart();
builder.Services.AddOptions<WorkerStateOptions>()
    .Bind(builder.Configuration.GetSection("WorkerState"))
    .ValidateOnStart();
builder.Services.AddOptions<WorkerUpdateOptions>()
    .Bind(builder.Configuration.GetSection("Update"))
    .ValidateOnStart();

// The factory reads the validated options each time a client is built; ApiBaseUrl must be an
// absolute URI or the Uri constructor throws.
builder.Services.AddHttpClient<AgentApiClient>((services, client) =>
{
var options = services.GetRequiredService<IOptions<AgentOptions>>().Value;
client.BaseAddress = new Uri(options.ApiBaseUrl);
client.Timeout = TimeSpan.FromSeconds(options.ApiTimeoutSeconds);
});
builder.Services.AddHttpClient<OllamaClient>((services, client) =>
{
var options = services.GetRequiredService<IOptions<OllamaOptions>>().Value;
client.BaseAddress = new Uri(options.BaseUrl);
// With an infinite client timeout, only a cancellation token can end a call on this client.
client.Timeout = Timeout.InfiniteTimeSpan;
});
builder.Services.AddHttpClient<LlamaCppInferenceRunner>((services, client) =>
{
var options = services.GetRequiredService<IOptions<LlamaCppOptions>>().Value;
client.BaseAddress = new Uri(options.BaseUrl);
client.Timeout = Timeout.InfiniteTimeSpan;
});
// Health probes get short timeouts (2 s here, 3 s for ComfyUI) so a stalled backend fails the
// check quickly.
builder.Services.AddHttpClient<LlamaCppHealthClient>((services, client) =>
{
var options = services.GetRequiredService<IOptions<LlamaCppOptions>>().Value;
client.BaseAddress = new Uri(options.BaseUrl);
client.Timeout = TimeSpan.FromSeconds(2);
});
// Named client, fetched by the "ArtifactDownloads" name; no base address, so callers pass absolute
// URLs.
builder.Services.AddHttpClient("ArtifactDownloads", client =>
{
client.Timeout = Timeout.InfiniteTimeSpan;
});
builder.Services.AddHttpClient<LmStudioInferenceRunner>((services, client) =>
{
var options = services.GetRequiredService<IOptions<LmStudioOptions>>().Value;
client.BaseAddress = new Uri(options.BaseUrl);
client.Timeout = Timeout.InfiniteTimeSpan;
});
builder.Services.AddHttpClient<ComfyUiClient>((services, client) =>
{
var options = services.GetRequiredService<IOptions<ComfyUiOptions>>().Value;
client.BaseAddress = new Uri(options.BaseUrl);
client.Timeout = Timeout.InfiniteTimeSpan;
});
builder.Services.AddHttpClient<ComfyUiHealthClient>((services, client) =>
{
var options = services.GetRequiredService<IOptions<ComfyUiOptions>>().Value;
client.BaseAddress = new Uri(options.BaseUrl);
client.Timeout = TimeSpan.FromSeconds(3);
});
builder.Services.AddHttpClient<WorkerUpdateService>();
// Registered after the typed client, this singleton is what a single
// GetRequiredService<WorkerUpdateService> returns, including the hosted-service lookup below.
builder.Services.AddSingleton<WorkerUpdateService>();
builder.Services.AddSingleton<OllamaInferenceRunner>();
builder.Services.AddSingleton<InferenceRunnerResolver>();
builder.Services.AddSingleton<SystemMonitorService>();
builder.Services.AddSingleton<ArtifactDownloadManager>();
builder.Services.AddSingleton<LocalDashboardService>();
builder.Services.AddSingleton<LocalUserSettingsStore>();
builder.Services.AddSingleton<WindowsStartupService>();
builder.Services.AddSingleton<OllamaModelManager>();
builder.Services.AddSingleton<LlamaCppRuntimeManager>();
builder.Services.AddSingleton<ComfyUiRuntimeManager>();
builder.Services.AddSingleton<ComfyUiImageGenerationProvider>();
builder.Services.AddSingleton<ComfyUiAudioGenerationProvider>();
builder.Services.AddSingleton<AgentRuntimeState>();
builder.Services.AddSingleton<AvailabilityScheduler>();
// Three registrations of the same interface: resolving IEnumerable<IInferenceRunner> yields all
// three in this order, while a single IInferenceRunner resolves to the last one (LM Studio). Each
// forwarding registration is a singleton, so both lookups share one instance.
builder.Services.AddSingleton<IInferenceRunner>(services => services.GetRequiredService<OllamaInferenceRunner>());
builder.Services.AddSingleton<IInferenceRunner>(services => services.GetRequiredService<LlamaCppInferenceRunner>());
builder.Services.AddSingleton<IInferenceRunner>(services => services.GetRequiredService<LmStudioInferenceRunner>());
// Forwarding to the singleton makes the hosted service and every injected consumer the same
// instance instead of two.
builder.Services.AddHostedService(services => services.GetRequiredService<ArtifactDownloadManager>());
builder.Services.AddHostedService(services => services.GetRequiredService<WorkerUpdateService>());
builder.Services.AddHostedService<WorkerService>();

var app = builder.Build();

// For any path under /local-api, methods other than GET, HEAD and OPTIONS need X-Local-UI equal to
// "AIWorkerService", compared case-sensitively; otherwise it replies 403 with a JSON error and
// never calls next, so no endpoint runs.
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/local-api") &&
        context.Request.Method is not ("GET" or "HEAD" or "OPTIONS") &&
        !string.Equals(context.Request.Headers["X-Local-UI"].ToString(), "AIWorkerService", StringComparison.Ordinal))
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        await context.Response.WriteAsJsonAsync(new { error = "Missing local UI request header." });
        return;
    }

    await next();
});

LocalAdminEndpoints.Map(app);

// Not under /local-api, so the header check never applies; it reports the current UTC time.
app.MapGet("/healthz", () => Results.Ok(new { status = "Healthy", service = "AIWorkerService", utcTime = DateTime.UtcNow }));

app.MapGet("/local-api/version", () =>
{
    var assembly = Assembly.GetExecutingAssembly();
    var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";
    // For "1.2.3+build.45+abc", the version is "1.2.3" and the build is "45": splitting on
    // "+build." gives "45+abc", which is cut at the next '+'. Without "+build." the build is
    // "unknown"; without the attribute both fall back to "unknown".
    var semanticVersion = informationalVersion.Split('+')[0];
    var build = informationalVersion.Split("+build.", StringSplitOptions.None).ElementAtOrDefault(1)?.Split('+')[0] ?? "unknown";

    return Results.Ok(new { service = "AIWorkerService", version = semanticVersion, build, informationalVersion });
});

// Both static setups read the same WorkerStateOptions; they run here, on the built provider,
// because hosted services only start inside RunAsync.
WorkerSecurity.Configure(app.Services.GetRequiredService<IOptions<WorkerStateOptions>>(), app.Services.GetRequiredService<ILogger<Program>>());
WorkerState.Initialize(app.Services.GetRequiredService<IOptions<WorkerStateOptions>>(), app.Services.GetRequiredService<ILogger<Program>>());
WorkerJobObject.TryAssignCurrentProcess();

await app.RunAsync();
