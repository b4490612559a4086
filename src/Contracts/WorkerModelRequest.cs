/*
 * Describes a model's runtime and load state; the runtime name and local status fall back to fixed
 * values when unset.
 */
namespace AIWorkerService.Contracts;

public sealed class WorkerModelRequest
{
    public string RuntimeName { get; set; } = "Ollama";
    public string? RuntimeVersion { get; set; }
    public string LocalStatus { get; set; } = "Ready";
    public bool LoadedInMemory { get; set; }
    public decimal? AverageTokensSecond { get; set; }
}
