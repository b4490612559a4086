namespace AIWorkerService.Configuration;

public sealed class OllamaOptions
{
    public string BaseUrl { get; set; } = "http://127.0.0.1:11434/";
}

public sealed class LlamaCppOptions
{
    public string BaseUrl { get; set; } = "http://127.0.0.1:8080/";

    /// <summary>
    /// When true the worker starts llama-server itself with the downloaded model file.
    /// </summary>
    public bool Managed { get; set; }

    public string ExecutablePath { get; set; } = "llama-server";
    public int DefaultMaximumOutputTokens { get; set; } = 512;
    public int StartupTimeoutSeconds { get; set; } = 120;
}

public sealed class LmStudioOptions
{
    public string BaseUrl { get; set; } = "http://127.0.0.1:1234/";
    public int DefaultMaximumOutputTokens { get; set; } = 512;
}

public sealed class ComfyUiOptions
{
    public string BaseUrl { get; set; } = "http://127.0.0.1:8188/";
    public string InstallDirectory { get; set; } = string.Empty;
    public string PythonPath { get; set; } = "python3";
    public int StartupTimeoutSeconds { get; set; } = 120;
    public int GenerationTimeoutSeconds { get; set; } = 600;
    public string ImageCheckpoint { get; set; } = string.Empty;
    public string AudioCheckpoint { get; set; } = string.Empty;
    public string AudioTextEncoder { get; set; } = string.Empty;
}
