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

// Only AgentOptions runs data-annotation checks; the other sections are bound and only checked for
// registered validators at startup.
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

builder.Services.AddHttpClient<AgentApiClient>((services, client) =>
{
var options = services.GetRequiredService<IOptions<AgentOptions>>().Value;
// new Uri throws at the first client creation if ApiBaseUrl is missing or not absolute.
client.BaseAddress = new Uri(options.ApiBaseUrl);
client.Timeout = TimeSpan.FromSeconds(options.ApiTimeoutSeconds);
});
builder.Services.AddHttpClient<OllamaClient>((services, client) =>
{
var options = services.GetRequiredService<IOptions<OllamaOptions>>().Value;
client.BaseAddress = new Uri(options.BaseUrl);
// Infinite timeout because generation requests can run for a long time; they end only through
// cancellation.
client.Timeout = Timeout.InfiniteTimeSpan;
});
builder.Services.AddHttpClient<LlamaCppInferenceRunner>((services, client) =>
{
var options = services.GetRequiredService<IOptions<LlamaCppOptions>>().Value;
client.BaseAddress = new Uri(options.BaseUrl);
client.Timeout = Timeout.InfiniteTimeSpan;
});
builder.Services.AddHttpClient<LlamaCppHealthClient>((services, client) =>
{
var options = services.GetRequiredService<IOptions<LlamaCppOptions>>().Value;
client.BaseAddress = new Uri(options.BaseUrl);
// Short timeout so a stopped llama.cpp server shows as unhealthy quickly instead of blocking the
// health check.
client.Timeout = TimeSpan.FromSeconds(2);
});
builder.Services.AddHttpClient<ArtifactDownloadManager>(client =>
{
client.Timeout = Timeout.InfiniteTimeSpan;
});
builder.Services.AddHttpClient<LmStudioHealthClient>((services, client) =>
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
builder.Services.AddHttpClient<OllamaHealthClient>();
builder.Services.AddHttpClient<LmStudioInferenceRunner>();
builder.Services.AddHttpClient<ModelDiscoveryService>();
builder.Services.AddHttpClient<WorkerRegistrationService>();
builder.Services.AddHttpClient<LocalApiActionClient>();
builder.Services.AddHttpClient<WorkerUpdateService>();
builder.Services.AddHttpClient<WorkerSelfUpdateService>();
builder.Services.AddHttpClient<AgentProcessService>();
// LlamaCppInferenceRunner is also a typed HTTP client above; this singleton registration comes
// later and replaces that transient one for direct resolution.
builder.Services.AddSingleton<OllamaInferenceRunner>();
builder.Services.AddSingleton<LlamaCppInferenceRunner>();
builder.Services.AddSingleton<InferenceRunnerFactory>();
builder.Services.AddSingleton<WorkerWaitService>();
builder.Services.AddSingleton<SystemMonitorService>();
builder.Services.AddSingleton<ProcessTreeService>();
builder.Services.AddSingleton<LocalApiSecurity>();
builder.Services.AddSingleton<WorkerCommandService>();
builder.Services.AddSingleton<TaskAbortService>();
builder.Services.AddSingleton<WorkerLogService>();
builder.Services.AddSingleton<WorkerRuntimeDiagnosticsService>();
builder.Services.AddSingleton<WorkerDiagnosticsService>();
builder.Services.AddSingleton<WorkerDesktopNotificationService>();
builder.Services.AddSingleton<WorkerSupportBundleService>();
builder.Services.AddSingleton<ComfyUiPatchValidationService>();
builder.Services.AddSingleton<DiskCleanupService>();
builder.Services.AddSingleton<WorkerAutomationService>();
builder.Services.AddSingleton<ValidationScenarioProducer>();
builder.Services.AddSingleton<ServiceLifecycleService>();
builder.Services.AddSingleton<ProcessRunner>();
builder.Services.AddSingleton<ComfyUiProcessService>();
builder.Services.AddSingleton<ComfyUiManagedService>();
builder.Services.AddSingleton<AgentPackageUpdateService>();
builder.Services.AddSingleton<ModelArtifactService>();
builder.Services.AddSingleton<OllamaPullService>();
builder.Services.AddSingleton<OllamaCustomCodeService>();
builder.Services.AddSingleton<DockerSandboxService>();
builder.Services.AddSingleton<ScriptExecutionService>();
builder.Services.AddSingleton<CrawlerService>();
builder.Services.AddSingleton<WorkerSnapshotService>();
builder.Services.AddSingleton<WorkerInstallerService>();
builder.Services.AddSingleton<NotificationService>();
builder.Services.AddSingleton<QueryLogScanner>();
builder.Services.AddHttpClient<OcrService>();
builder.Services.AddHttpClient<ConvertClient>();
builder.Services.AddSingleton<FileAssetService>();
// Three registrations of the same interface: resolving IEnumerable<IInferenceRunner> yields all
// three in this order, while a single IInferenceRunner resolves to the last one (LM Studio). Each
// forwards to the concrete singleton, so both lookups share one instance.
builder.Services.AddSingleton<IInferenceRunner>(services => services.GetRequiredService<OllamaInferenceRunner>());
builder.Services.AddSingleton<IInferenceRunner>(services => services.GetRequiredService<LlamaCppInferenceRunner>());
builder.Services.AddSingleton<IInferenceRunner>(services => services.GetRequiredService<LmStudioInferenceRunner>());
// Forwarding to the container instance keeps one ArtifactDownloadManager, which both serves as the
// hosted service and is what other services inject.
builder.Services.AddHostedService(services => services.GetRequiredService<ArtifactDownloadManager>());
builder.Services.AddHostedService<ValidationScenarioProducer>();
builder.Services.AddHostedService<ModelArtifactService>();
builder.Services.AddHostedService<OllamaPullService>();
builder.Services.AddHostedService<OllamaCustomCodeService>();
builder.Services.AddHostedService<CrawlerService>();
builder.Services.AddHostedService<AgentPackageUpdateService>();
builder.Services.AddHostedService<ComfyUiManagedService>();
builder.Services.AddHostedService<WorkerAutomationService>();
// Same forwarding as above, so the typed-client WorkerUpdateService that callers inject is the one
// that runs in the background.
builder.Services.AddHostedService(services => services.GetRequiredService<WorkerUpdateService>());
builder.Services.AddHostedService<WorkerService>();

var app = builder.Build();

// Non-read requests under /local-api must carry the X-Local-UI header with the exact value
// "AIWorkerService" (ordinal, case-sensitive); otherwise the pipeline stops here with 403 and no
// endpoint runs. GET, HEAD and OPTIONS pass without the header, so read endpoints such as
// /local-api/version stay open.
app.Use(async (context, next) =>
{
    // StartsWithSegments matches whole path segments, so "/local-api/x" is checked but
    // "/local-apix" is not.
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

app.MapGet("/healthz", () => Results.Ok(new { status = "Healthy", service = "AIWorkerService", utcTime = DateTime.UtcNow }));

app.MapGet("/local-api/version", () =>
{
    var assembly = Assembly.GetExecutingAssembly();
    var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";
    // For "1.2.3+build.45+abc" the semantic version is "1.2.3"; with no '+' the whole string is
    // kept.
    var semanticVersion = informationalVersion.Split('+')[0];
    // Takes the text after "+build." up to the next '+': "1.2.3+build.45+abc" gives "45". Without
    // a "+build." marker ElementAtOrDefault returns null and build falls back to "unknown".
    var build = informationalVersion.Split("+build.", StringSplitOptions.None).ElementAtOrDefault(1)?.Split('+')[0] ?? "unknown";

    return Results.Ok(new { service = "AIWorkerService", version = semanticVersion, build, informationalVersion });
});

// Runs after Build so options and logging come from the built container, and before RunAsync so
// security and state are configured before the first request or hosted service starts.
WorkerSecurity.Configure(app.Services.GetRequiredService<IOptions<WorkerStateOptions>>(), app.Services.GetRequiredService<ILogger<Program>>());
WorkerState.Initialize(app.Services.GetRequiredService<IOptions<WorkerStateOptions>>(), app.Services.GetRequiredService<ILogger<Program>>());
// Puts the current process into a job object; the Try form suggests failure does not stop startup.
WorkerJobObject.TryAssignCurrentProcess();

await app.RunAsync();
