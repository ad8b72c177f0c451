/*
 * The JSON body posted to the suggestion service's /api/AiSuggestion endpoint, under the property
 * names as written.
 */
namespace Talrinix.Optimizely.AIAssistant.Models;

public class AiSuggestionRequest
{
    public string CorrelationId { get; set; } = "";

    public string? Language { get; set; }

    public string? Text { get; set; }

    public string Clientkey { get; set; } = "";

    public string? Model { get; set; }

    public string ReferringUrl { get; set; } = "";

    public string? Sites { get; set; }

    public string? UserName { get; set; }

    public string? PluginVersion { get; set; }

    public string? AssistantInstructions { get; set; }

    public int MaxTokens { get; set; }

    public bool IsHtml { get; set; }

    public int Counter { get; set; }

    public bool IsAuto { get; set; }

    public string? ProviderName { get; set; }

    public string? ServiceUrl { get; set; }
}
