/*
 * Stand-in for the CMS's content and version repositories, kept in memory: every save stores a
 * writable copy as a version of its language branch, and reads hand out copies again.
 */
using System.ComponentModel;
using System.Globalization;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Security;

namespace EPiServer;

public class ContentVersion
{
    public ContentReference ContentLink { get; init; }

    public string LanguageBranch { get; init; }

    public VersionStatus Status { get; set; }

    public DateTime Saved { get; set; }

    public bool IsCommonDraft { get; set; }
}

public interface IContentRepository
{
    T Get<T>(ContentReference contentLink) where T : class, IContentData;

    T Get<T>(ContentReference contentLink, CultureInfo language) where T : class, IContentData;

    T Get<T>(ContentReference contentLink, LanguageSelector selector) where T : class, IContentData;

    IEnumerable<T> GetLanguageBranches<T>(ContentReference contentLink) where T : class, IContentData;

    T CreateLanguageBranch<T>(ContentReference contentLink, LanguageSelector selector) where T : class, IContentData;

    ContentReference Save(IContent content, SaveAction action, AccessLevel access);

    void DeleteLanguageBranch(ContentReference contentLink, string languageBranch, AccessLevel access);
}

public interface IContentVersionRepository
{
    IEnumerable<ContentVersion> List(ContentReference contentLink, string languageBranch);

    ContentVersion LoadPublished(ContentReference contentLink);

    ContentVersion LoadPublished(ContentReference contentLink, string languageBranch);

    ContentVersion LoadCommonDraft(ContentReference contentLink, string languageBranch);

    void SetCommonDraft(ContentReference contentLink);
}

public class ContentRepository : IContentRepository, IContentVersionRepository
{
    private readonly List<ContentVersion> _versions = new();
    private readonly Dictionary<int, ContentData> _versionContent = new();
    private readonly Dictionary<int, CultureInfo> _masterLanguages = new();
    private int _lastId = ContentReference.RootPage.ID;
    private int _lastWorkId;

    /// <summary>Raised before a language branch is deleted; a handler that cancels stops it.</summary>
    public event EventHandler<CancelEventArgs> DeletingLanguageBranch;

    /// <summary>A reference without a version reads the master language.</summary>
    public T Get<T>(ContentReference contentLink) where T : class, IContentData =>
        Load<T>(contentLink.WorkID != 0
            ? _versions.FirstOrDefault(version => version.ContentLink.WorkID == contentLink.WorkID)
            : Current(contentLink.ID, MasterLanguage(contentLink.ID)))
        ?? throw new ContentNotFoundException(contentLink);

    /// <summary>Null when the content has no branch in that language.</summary>
    public T Get<T>(ContentReference contentLink, CultureInfo language) where T : class, IContentData =>
        Load<T>(Current(contentLink.ID, language.Name));

    public T Get<T>(ContentReference contentLink, LanguageSelector selector) where T : class, IContentData =>
        Load<T>(Current(contentLink.ID, selector.LanguageBranch ?? MasterLanguage(contentLink.ID)))
        ?? throw new ContentNotFoundException(contentLink);

    /// <summary>The master language's branch comes first.</summary>
    public IEnumerable<T> GetLanguageBranches<T>(ContentReference contentLink) where T : class, IContentData =>
        Versions(contentLink.ID, null)
            .Select(version => version.LanguageBranch)
            .Distinct()
            .OrderBy(language => language != MasterLanguage(contentLink.ID))
            .Select(language => Load<T>(Current(contentLink.ID, language)))
            .ToList();

    /// <summary>A new, unsaved instance of the content's type in the selected language.</summary>
    public T CreateLanguageBranch<T>(ContentReference contentLink, LanguageSelector selector) where T : class, IContentData
    {
        var master = Get<ContentData>(contentLink.ToReferenceWithoutVersion());
        var branch = (ContentData)Activator.CreateInstance(master.GetType());
        branch.ContentLink = master.ContentLink.ToReferenceWithoutVersion();
        branch.ParentLink = master.ParentLink;
        branch.Language = CultureInfo.GetCultureInfo(selector.LanguageBranch);
        branch.MasterLanguage = master.MasterLanguage;
        branch.ExistingLanguages = master.ExistingLanguages;
        return branch as T;
    }

    /// <summary>
    /// Content without a link is new and gets one, its language becoming the master language. The
    /// save overwrites the version the link names, unless that version is published or
    /// ForceNewVersion is given, and then adds a version. The first version of a language becomes
    /// its common draft even with SkipSetCommonDraft.
    /// </summary>
    public ContentReference Save(IContent content, SaveAction action, AccessLevel access)
    {
        var data = (ContentData)content;
        var language = data.Language.Name;
        if (data.ContentLink is null)
        {
            data.ContentLink = new ContentReference(++_lastId);
            _masterLanguages[data.ContentLink.ID] = CultureInfo.GetCultureInfo(language);
        }

        var versions = Versions(data.ContentLink.ID, language).ToList();
        var version = versions.FirstOrDefault(existing => existing.ContentLink.WorkID == data.ContentLink.WorkID);
        if (version is null || action.HasFlag(SaveAction.ForceNewVersion)
            || (version.Status == VersionStatus.Published && !action.HasFlag(SaveAction.ForceCurrentVersion)))
        {
            version = new ContentVersion { ContentLink = data.ContentLink with { WorkID = ++_lastWorkId }, LanguageBranch = language };
            _versions.Add(version);
        }

        version.Saved = DateTime.Now;
        version.Status = action.HasFlag(SaveAction.Publish) ? VersionStatus.Published : VersionStatus.CheckedOut;
        if (version.Status == VersionStatus.Published)
        {
            foreach (var other in versions.Where(other => other != version && other.Status == VersionStatus.Published))
            {
                other.Status = VersionStatus.PreviouslyPublished;
            }
        }

        if (!action.HasFlag(SaveAction.SkipSetCommonDraft) || !versions.Any(existing => existing.IsCommonDraft))
        {
            SetCommonDraft(version.ContentLink);
        }

        var stored = (ContentData)data.CreateWritableClone();
        stored.ContentLink = version.ContentLink;
        stored.Language = CultureInfo.GetCultureInfo(language);
        stored.MasterLanguage = _masterLanguages[data.ContentLink.ID];
        _versionContent[version.ContentLink.WorkID] = stored;
        return version.ContentLink;
    }

    public void DeleteLanguageBranch(ContentReference contentLink, string languageBranch, AccessLevel access)
    {
        var cancel = new CancelEventArgs();
        DeletingLanguageBranch?.Invoke(this, cancel);
        if (cancel.Cancel)
        {
            throw new EPiServerCancelException($"Deleting language branch {languageBranch} of content {contentLink} was cancelled.");
        }

        _versions.RemoveAll(version => version.ContentLink.ID == contentLink.ID && version.LanguageBranch == languageBranch);
    }

    public IEnumerable<ContentVersion> List(ContentReference contentLink, string languageBranch) => Versions(contentLink.ID, languageBranch).ToList();

    public ContentVersion LoadPublished(ContentReference contentLink) => LoadPublished(contentLink, MasterLanguage(contentLink.ID));

    public ContentVersion LoadPublished(ContentReference contentLink, string languageBranch) =>
        Versions(contentLink.ID, languageBranch).FirstOrDefault(version => version.Status == VersionStatus.Published);

    public ContentVersion LoadCommonDraft(ContentReference contentLink, string languageBranch) =>
        Versions(contentLink.ID, languageBranch).FirstOrDefault(version => version.IsCommonDraft);

    public void SetCommonDraft(ContentReference contentLink)
    {
        var draft = _versions.Single(version => version.ContentLink.WorkID == contentLink.WorkID);
        foreach (var version in Versions(draft.ContentLink.ID, draft.LanguageBranch))
        {
            version.IsCommonDraft = version == draft;
        }
    }

    private IEnumerable<ContentVersion> Versions(int id, string languageBranch) =>
        _versions.Where(version => version.ContentLink.ID == id && (languageBranch is null || version.LanguageBranch == languageBranch));

    private string MasterLanguage(int id) => _masterLanguages.GetValueOrDefault(id)?.Name;

    /// <summary>The published version, else the common draft, else the newest.</summary>
    private ContentVersion Current(int id, string languageBranch)
    {
        var versions = Versions(id, languageBranch).ToList();
        return versions.FirstOrDefault(version => version.Status == VersionStatus.Published)
            ?? versions.FirstOrDefault(version => version.IsCommonDraft)
            ?? versions.LastOrDefault();
    }

    private T Load<T>(ContentVersion version) where T : class, IContentData
    {
        if (version is null)
        {
            return null;
        }

        var content = (ContentData)_versionContent[version.ContentLink.WorkID].CreateWritableClone();
        content.Status = version.Status;
        content.ExistingLanguages = Versions(version.ContentLink.ID, null).Select(existing => CultureInfo.GetCultureInfo(existing.LanguageBranch)).Distinct().ToList();
        return content as T;
    }
}
