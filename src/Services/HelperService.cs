/*
 * Text and site helpers for the suggestion requests: whether text is markup, the text without its
 * tags, and the sites that serve a language.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using EPiServer.Web;

namespace Talrinix.Optimizely.AIAssistant.Services;

public static class HelperService
{
    private static readonly Regex HtmlTag = new("<[a-zA-Z/!][^>]*>", RegexOptions.Compiled);

    public static bool ContainsHtml(string text) => HtmlTag.IsMatch(text);

    public static string RemoveHtmlTags(string text) => HtmlTag.Replace(text, "");

    /// <summary>
    /// The current site's name when one of its hosts serves the language, or when none of them is
    /// bound to a language; else an empty string.
    /// </summary>
    public static string GetSites(CultureInfo language)
    {
        var site = SiteDefinition.Current;
        var served = site.Hosts.All(host => host.Language is null) || site.Hosts.Any(host => host.Language?.Name == language.Name);
        return served ? site.Name ?? "" : "";
    }
}
