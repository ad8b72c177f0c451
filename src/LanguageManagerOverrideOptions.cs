/*
 * Holds the bound configuration for the language manager overrides: a top-level options object
 * whose nested objects group property exclusions, source-preserved properties, retranslation
 * switches and per-language URL segment modes. Every collection and nested object starts non-null,
 * so a section that leaves out a key still yields empty lists and dictionaries that the validator
 * can walk.
 */
using System.Collections.Generic;

namespace Talrinix.Optimizely.AIAssistant.LanguageManager;

public sealed class LanguageManagerOverrideOptions
{
    /// <summary>
    /// Configuration section key, used both when binding and as the prefix of every validation
    /// error message.
    /// </summary>
    public const string SectionName = "LanguageManagerOverrides";

    public bool ApplyToDerivedContentTypes { get; set; } = true;

    public IList<string> ExcludedContentTypes { get; set; } = new List<string>();

    public PropertyExclusionOptions ExcludedProperties { get; set; } = new();

    public PropertyExclusionOptions PreserveSourceProperties { get; set; } = new();

    public TranslationOverrideOptions Translation { get; set; } = new();

    public UrlSegmentOverrideOptions UrlSegments { get; set; } = new();
}

public sealed class PropertyExclusionOptions
{
    public IList<string> Global { get; set; } = new List<string>();

    public IDictionary<string, IList<string>> ByContentType { get; set; } =
        new Dictionary<string, IList<string>>();
}

public sealed class TranslationOverrideOptions
{
    public bool SkipExistingTranslations { get; set; } = true;

    public bool ForceRetranslation { get; set; }
}

public enum UrlSegmentTranslationMode
{
    Default,
    PreserveSource,
    FromName
}

public sealed class UrlSegmentOverrideOptions
{
    public UrlSegmentTranslationMode DefaultMode { get; set; }
        = UrlSegmentTranslationMode.Default;

    public IDictionary<string, UrlSegmentTranslationMode> Languages { get; set; }
        = new Dictionary<string, UrlSegmentTranslationMode>();
}
