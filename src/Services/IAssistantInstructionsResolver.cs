/*
 * Optional: a site implements it to give the suggestion service extra instructions for a pair of
 * languages.
 */
using System.Globalization;

namespace Talrinix.Optimizely.AIAssistant.Services;

public interface IAssistantInstructionsResolver
{
    string? GetInstructionsForTranslations(CultureInfo to, CultureInfo from);
}
