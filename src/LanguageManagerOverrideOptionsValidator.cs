/*
 * Checks the bound override options once they are built and, because start-up validation is
 * registered for them, before the host starts. Each check walks one list or dictionary, or reads one
 * value, and returns at the first bad entry, so only one error is reported per run even when several
 * values are wrong. The checks run in a fixed order: excluded content types, excluded properties,
 * preserved properties, the per-language URL segment modes, then the default URL segment mode.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Options;

namespace Talrinix.Optimizely.AIAssistant.LanguageManager;

internal sealed class LanguageManagerOverrideOptionsValidator
    : IValidateOptions<LanguageManagerOverrideOptions>
{
    public ValidateOptionsResult Validate(
        string? name,
        LanguageManagerOverrideOptions options)
    {
        if (options is null)
        {
            return ValidateOptionsResult.Fail(
                "LanguageManagerOverrides options are required.");
        }

        // Empty, whitespace-only or null entries are rejected, while an empty list passes.
        if (options.ExcludedContentTypes.Any(string.IsNullOrWhiteSpace))
        {
            return ValidateOptionsResult.Fail(
                $"{LanguageManagerOverrideOptions.SectionName}:ExcludedContentTypes cannot contain empty values.");
        }

        if (options.ExcludedProperties.Global.Any(string.IsNullOrWhiteSpace))
        {
            return ValidateOptionsResult.Fail(
                $"{LanguageManagerOverrideOptions.SectionName}:ExcludedProperties:Global cannot contain empty values.");
        }

        foreach (var entry in options.ExcludedProperties.ByContentType)
        {
            if (string.IsNullOrWhiteSpace(entry.Key))
            {
                return ValidateOptionsResult.Fail(
                    $"{LanguageManagerOverrideOptions.SectionName}:ExcludedProperties:ByContentType contains an empty content type key.");
            }

            // A content type key whose list binds as null is treated the same as one that holds a
            // blank property name.
            if (entry.Value is null || entry.Value.Any(string.IsNullOrWhiteSpace))
            {
                return ValidateOptionsResult.Fail(
                    $"{LanguageManagerOverrideOptions.SectionName}:ExcludedProperties:ByContentType:{entry.Key} cannot contain empty property names.");
            }
        }

        if (options.PreserveSourceProperties.Global.Any(string.IsNullOrWhiteSpace))
        {
            return ValidateOptionsResult.Fail(
                $"{LanguageManagerOverrideOptions.SectionName}:PreserveSourceProperties:Global cannot contain empty values.");
        }

        foreach (var entry in options.PreserveSourceProperties.ByContentType)
        {
            if (string.IsNullOrWhiteSpace(entry.Key))
            {
                return ValidateOptionsResult.Fail(
                    $"{LanguageManagerOverrideOptions.SectionName}:PreserveSourceProperties:ByContentType contains an empty content type key.");
            }

            if (entry.Value is null || entry.Value.Any(string.IsNullOrWhiteSpace))
            {
                return ValidateOptionsResult.Fail(
                    $"{LanguageManagerOverrideOptions.SectionName}:PreserveSourceProperties:ByContentType:{entry.Key} cannot contain empty property names.");
            }
        }

        foreach (var entry in options.UrlSegments.Languages)
        {
            if (string.IsNullOrWhiteSpace(entry.Key))
            {
                return ValidateOptionsResult.Fail(
                    $"{LanguageManagerOverrideOptions.SectionName}:UrlSegments:Languages contains an empty language key.");
            }

            // A key is accepted when the runtime can build a CultureInfo for it; the call is made
            // only for its exception, and the result is discarded.
            try
            {
                _ = System.Globalization.CultureInfo.GetCultureInfo(entry.Key);
            }
            catch (System.Globalization.CultureNotFoundException)
            {
                // When the culture lookup fails, the bare codes zh and ja, compared without regard
                // to case, are still let through; every other unknown key fails.
                if (!entry.Key.Equals("zh", StringComparison.OrdinalIgnoreCase)
                    && !entry.Key.Equals("ja", StringComparison.OrdinalIgnoreCase))
                {
                    return ValidateOptionsResult.Fail(
                        $"{LanguageManagerOverrideOptions.SectionName}:UrlSegments:Languages contains an invalid culture key '{entry.Key}'.");
                }
            }

            // Rejects a mode value that is not one of the three named members, for example a
            // number outside 0 to 2 that reached the enum through binding.
            if (!Enum.IsDefined(typeof(UrlSegmentTranslationMode), entry.Value))
            {
                return ValidateOptionsResult.Fail(
                    $"{LanguageManagerOverrideOptions.SectionName}:UrlSegments:Languages:{entry.Key} has invalid mode '{entry.Value}'.");
            }
        }

        if (!Enum.IsDefined(typeof(UrlSegmentTranslationMode), options.UrlSegments.DefaultMode))
        {
            return ValidateOptionsResult.Fail(
                $"{LanguageManagerOverrideOptions.SectionName}:UrlSegments:DefaultMode has invalid mode '{options.UrlSegments.DefaultMode}'.");
        }

        return ValidateOptionsResult.Success;
    }
}
