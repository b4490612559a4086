/*
 * Turns a model catalogue entry into local model options when its artifact URI names a runtime
 * this worker understands. The URI prefix chooses the runtime and the model name, and size and
 * memory figures are derived from the catalogue's parameter count and memory requirement.
 */
using AIWorkerService.Contracts;

namespace AIWorkerService.Services;

public static class CatalogueModelMapper
{
    public static LocalModelOptions? ToLocalModel(ModelCatalogueItem catalogue)
    {
        // An unrecognised or empty artifact URI means no local model, so null is returned.
        var artifact = ReadRuntimeArtifact(catalogue.ArtifactUri);
        if (artifact == null)
        {
            return null;
        }

        return new LocalModelOptions
        {
            ModelId = catalogue.ModelId,
            ModelKey = catalogue.ModelKey,
            LocalModelName = artifact.Value.ModelName,
            RuntimeName = artifact.Value.Runtime,
            ModelPath = artifact.Value.FileName,
            EstimatedSizeGb = catalogue.ParameterCount is { } parameters
                ? Math.Round(parameters / 1_000_000_000m * 0.7m, 1)
                : null,
            MinimumSystemRamGb = catalogue.MinimumMemoryMb is { } memory
                ? Math.Round(memory / 1024m, 1)
                : null,
            AllowCpuFallback = true
        };
    }

    private static (string Runtime, string ModelName, string? FileName)? ReadRuntimeArtifact(string? artifactUri)
    {
        if (string.IsNullOrWhiteSpace(artifactUri))
        {
            return null;
        }

        // This prefix is matched case-insensitively. It yields a file: only the last segment of
        // the unescaped path is kept, so bucket/models/a%20b.gguf gives file a b.gguf and model
        // name a b.
        if (artifactUri.StartsWith("llamacpp+s3://", StringComparison.OrdinalIgnoreCase))
        {
            var encodedFileName = artifactUri["llamacpp+s3://".Length..];
            var fileName = Path.GetFileName(Uri.UnescapeDataString(encodedFileName));
            return string.IsNullOrWhiteSpace(fileName)
                ? null
                : ("llama.cpp", Path.GetFileNameWithoutExtension(fileName), fileName);
        }

        foreach (var (prefix, runtime) in new[]
                 {
                     ("ollama://", "Ollama"),
                     ("llamacpp://", "llama.cpp"),
                     ("lmstudio://", "LM Studio"),
                     ("comfyui://", "ComfyUI")
                 })
        {
            if (!artifactUri.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // For the other prefixes the trimmed, unescaped remainder is used whole as the model
            // name, and no file name is set.
            var modelName = Uri.UnescapeDataString(artifactUri[prefix.Length..].Trim());
            return string.IsNullOrWhiteSpace(modelName)
                ? null
                : (runtime, modelName, null);
        }

        return null;
    }
}
