/*
 * Immutable record for one catalogue entry, where parameter count, context length and minimum
 * memory are nullable and so may be absent.
 */
namespace AIWorkerService.Contracts;

public sealed record ModelCatalogueItem(
    int ModelId,
    string ModelKey,
    string DisplayName,
    string ModelFormat,
    string Quantization,
    long? ParameterCount,
    int? ContextLength,
    long? MinimumMemoryMb,
    string ArtifactUri,
    string ModelVersion
);
