/*
 * Stand-in for the CMS's content model: content references, pages and blocks whose typed C#
 * properties read and write the PropertyData that the content type registry creates for them.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using EPiServer.Data.Entity;
using EPiServer.DataAbstraction;

namespace EPiServer.Core;

public record ContentReference(int ID, int WorkID = 0, string ProviderName = null)
{
    public static readonly ContentReference RootPage = new(1);

    public ContentReference ToReferenceWithoutVersion() => this with { WorkID = 0 };

    public override string ToString() => WorkID == 0 ? ID.ToString() : $"{ID}_{WorkID}";
}

public interface IContentData
{
    PropertyDataCollection Property { get; }
}

public interface IContent : IContentData
{
    string Name { get; set; }

    ContentReference ContentLink { get; set; }

    ContentReference ParentLink { get; set; }
}

public interface ILocalizable
{
    CultureInfo Language { get; set; }

    CultureInfo MasterLanguage { get; set; }

    IEnumerable<CultureInfo> ExistingLanguages { get; set; }
}

public interface IVersionable
{
    VersionStatus Status { get; set; }
}

public enum VersionStatus
{
    NotCreated,
    CheckedOut,
    Published,
    PreviouslyPublished
}

/// <summary>
/// Base of pages and blocks. The constructor adds one PropertyData for each typed property that
/// the model class declares; Get and Set let those properties read and write it.
/// </summary>
public abstract class ContentData : IContent, ILocalizable, IVersionable, IReadOnly
{
    private string _name;

    protected ContentData()
    {
        var contentType = ContentModelRegistry.GetContentType(GetType());
        ContentTypeID = contentType.ID;
        foreach (var definition in contentType.PropertyDefinitions)
        {
            Property.Add(ContentModelRegistry.CreateProperty(definition));
        }
    }

    public PropertyDataCollection Property { get; private set; } = new();

    public int ContentTypeID { get; }

    public virtual string Name { get => _name; set => _name = value; }

    public ContentReference ContentLink { get; set; }

    public ContentReference ParentLink { get; set; }

    public CultureInfo Language { get; set; }

    public CultureInfo MasterLanguage { get; set; }

    public IEnumerable<CultureInfo> ExistingLanguages { get; set; } = [];

    public VersionStatus Status { get; set; }

    protected T Get<T>([CallerMemberName] string name = null) => Property[name]?.Value is T value ? value : default;

    protected void Set(object value, [CallerMemberName] string name = null) => Property[name].Value = value;

    public object CreateWritableClone()
    {
        var clone = (ContentData)MemberwiseClone();
        clone.Property = Property.CreateWritableClone();
        return clone;
    }
}

/// <summary>
/// A page keeps its name in the metadata property PageName, beside PageURLSegment.
/// </summary>
public class PageData : ContentData
{
    public PageData()
    {
        Property.Add(new PropertyString { Name = "PageName", IsLanguageSpecific = true, IsMetaData = true });
        Property.Add(new PropertyString { Name = "PageURLSegment", IsLanguageSpecific = true, IsMetaData = true });
    }

    public override string Name { get => Property["PageName"].Value as string; set => Property["PageName"].Value = value; }
}

public class BlockData : ContentData
{
}

public class XhtmlString
{
    private readonly string _html;

    public XhtmlString(string html) => _html = html ?? string.Empty;

    public string ToEditString() => _html;

    public override string ToString() => _html;
}

public class ContentArea : IReadOnly
{
    public IList<ContentAreaItem> Items { get; } = new List<ContentAreaItem>();

    public int Count => Items.Count;

    public object CreateWritableClone()
    {
        var clone = new ContentArea();
        foreach (var item in Items)
        {
            clone.Items.Add(new ContentAreaItem
            {
                ContentLink = item.ContentLink,
                InlineBlock = item.InlineBlock?.CreateWritableClone() as BlockData,
                RenderSettings = new Dictionary<string, object>(item.RenderSettings)
            });
        }

        return clone;
    }
}

public class ContentAreaItem
{
    public ContentReference ContentLink { get; set; }

    public BlockData InlineBlock { get; set; }

    public IDictionary<string, object> RenderSettings { get; set; } = new Dictionary<string, object>();
}

public class LanguageSelector
{
    public LanguageSelector(string languageBranch) => LanguageBranch = languageBranch;

    /// <summary>Null selects the content's master language.</summary>
    public string LanguageBranch { get; }

    public static LanguageSelector MasterLanguage() => new(null);
}

public static class ContentDataExtensions
{
    public static Type GetOriginalType(this IContentData content) => content.GetType();
}

public class EPiServerException : Exception
{
    public EPiServerException(string message) : base(message)
    {
    }
}

public class EPiServerCancelException : EPiServerException
{
    public EPiServerCancelException(string message) : base(message)
    {
    }
}

public class ContentNotFoundException : EPiServerException
{
    public ContentNotFoundException(ContentReference contentLink) : base($"Content with id {contentLink} was not found.")
    {
    }
}
