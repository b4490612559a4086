using Microsoft.Extensions.Options;

namespace AIWorkerService.Services;

public sealed class LmStudioInferenceRunner(HttpClient httpClient, IOptions<LmStudioOptions> options)
    : OpenAiCompatibleInferenceRunner(httpClient, options.Value.DefaultMaximumOutputTokens)
{
    public override string RuntimeName => "LM Studio";
}
