/*
 * The suggestion service's JSON reply: the suggested text, whether the request counter starts
 * again, and the licence notice with whether the text may be shown beside it.
 */
namespace Talrinix.Optimizely.AIAssistant.Models;

public class AiSuggestionResponse
{
    public string? Text { get; set; }

    public bool Reset { get; set; }

    public bool OpenResult { get; set; }

    public string? LicenseHtml { get; set; }

    public string? AiStatus { get; set; }
}
