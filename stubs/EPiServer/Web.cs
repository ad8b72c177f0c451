/*
 * Stand-in for the CMS's site definition and URL segment generator.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace EPiServer.Web;

public class SiteDefinition
{
    public static SiteDefinition Current { get; set; } = new();

    public string Name { get; set; }

    public Uri SiteUrl { get; set; }

    public IList<HostDefinition> Hosts { get; set; } = new List<HostDefinition>();
}

public class HostDefinition
{
    /// <summary>The language this host serves; null when it serves every language.</summary>
    public CultureInfo Language { get; set; }
}

public class UrlSegmentOptions
{
}

public interface IUrlSegmentGenerator
{
    string Create(string proposedSegment);
}

/// <summary>Lower-cases the text and joins its words with dashes.</summary>
public class UrlSegmentGenerator : IUrlSegmentGenerator
{
    public string Create(string proposedSegment) =>
        Regex.Replace(Regex.Replace(proposedSegment.Trim().ToLowerInvariant(), @"[^\w\s-]", ""), @"\s+", "-");
}
