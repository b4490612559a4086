namespace AIWorkerService.Services;

public static class RuntimeNames
{
    /// <summary>
    /// Maps spelling variants such as "llamacpp", "LLAMA-CPP" or "lm studio" to the canonical
    /// runtime name; any other name comes back trimmed.
    /// </summary>
    public static string Normalize(string? runtimeName)
    {
        if (runtimeName is null)
        {
            return string.Empty;
        }

        var compact = new string(runtimeName
            .Where(character => !char.IsWhiteSpace(character) && character is not ('.' or '-'))
            .ToArray())
            .ToLowerInvariant();
        return compact switch
        {
            "ollama" => "Ollama",
            "llamacpp" => "llama.cpp",
            "lmstudio" => "LM Studio",
            "comfyui" => "ComfyUI",
            _ => runtimeName.Trim()
        };
    }
}
