/*
 * Test helpers: a site's services built as a site's start-up builds them (CMS stand-in,
 * AddLanguageManagerAIAssistant, AddLanguageManagerOverrides over in-memory settings), a translator
 * provider whose result is easy to check, a small content model, and a local listener that plays
 * the AI suggestion service from a script.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Labs.LanguageManager.Business;
using EPiServer.Labs.LanguageManager.Business.Providers;
using EPiServer.Labs.LanguageManager.Configuration;
using EPiServer.Labs.LanguageManager.Models;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.SpecializedProperties;
using EPiServer.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Talrinix.Optimizely.AIAssistant.LanguageManager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanguageManager.Tests;

/// <summary>
/// Each Site builds its own provider, then points the static ServiceLocator, PrincipalInfo and
/// SiteDefinition.Current at it, so a newer Site replaces the previous one process-wide; that
/// shared state is why the assembly attribute turns off parallel test runs.
/// </summary>
public sealed class Site
{
    public Site(Dictionary<string, string?>? settings = null)
    {
        // A null map becomes an empty one, so every override keeps its default.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings ?? new()).Build();
        // The same configuration object is registered as IConfiguration and passed to
        // AddLanguageManagerOverrides, so both read identical in-memory settings.
        Services = new ServiceCollection()
            .AddSingleton<IConfiguration>(configuration)
            .AddLogging()
            .AddCmsStandIn()
            .AddLanguageManagerAIAssistant()
            .AddLanguageManagerOverrides(configuration)
            .BuildServiceProvider();
        // Code that resolves through the static ServiceLocator, rather than through Services, sees
        // this provider only from this line on.
        ServiceLocator.SetServiceProvider(Services);
        PrincipalInfo.DeniedAccess = AccessLevel.NoAccess;
        SiteDefinition.Current = new SiteDefinition { Name = "Test site", SiteUrl = new Uri("http://localhost/") };
        // Pointing the active provider at TagTranslator makes translated text predictable, such as
        // "[sv]Title" for "Title" into sv.
        Services.GetRequiredService<LanguageManagerConfig>().ActiveTranslatorProvider.ProviderTypeName = typeof(TagTranslator).AssemblyQualifiedName;
        // sv-FI sits beside sv so rules for a regional culture can be checked against its
        // two-letter parent, and de gives a language whose rule must not apply to sv.
        foreach (var language in new[] { "en", "sv", "sv-FI", "de" })
        {
            Services.GetRequiredService<LanguageBranchRepository>().Save(new LanguageBranch(language));
        }
    }

    public IServiceProvider Services { get; }

    /// <summary>
    /// Resolved again on each access, always from the same provider.
    /// </summary>
    public ContentRepository Repository => Services.GetRequiredService<ContentRepository>();

    public ILanguageBranchManager Manager => Services.GetRequiredService<ILanguageBranchManager>();

    /// <summary>
    /// Sets the language, saves with Publish, and returns the saved link; a page given a
    /// ContentLink publishes a further language of that content.
    /// </summary>
    public ContentReference Publish(ContentData content, string language = "en")
    {
        content.Language = CultureInfo.GetCultureInfo(language);
        // The ??= keeps any parent the caller set and otherwise uses the root page.
        content.ParentLink ??= ContentReference.RootPage;
        return Repository.Save(content, SaveAction.Publish, AccessLevel.NoAccess);
    }

    /// <summary>
    /// Returns null when no branch exists in that language, which tests use to show that nothing
    /// was created.
    /// </summary>
    public T? Branch<T>(ContentReference link, string language = "sv") where T : class, IContentData =>
        Repository.Get<T>(link, CultureInfo.GetCultureInfo(language));

    /// <summary>
    /// Runs the manager's copy from en into the target language, asserts that it reported success,
    /// and loads the page at the returned link.
    /// </summary>
    public async Task<TestPage> Translate(ContentReference link, string language = "sv")
    {
        var result = await Manager.TranslateAndCopyDataFromMasterBranch(link, "en", "en", language, language);
        Assert.True(result.Result);
        return Repository.Get<TestPage>(result.ContentLink);
    }
}

/// <summary>Translates by putting the target language in brackets before the text.</summary>
public class TagTranslator : IMachineTranslatorProvider
{
    public string DisplayName => "Tag";

    /// <summary>
    /// Accepts any configuration.
    /// </summary>
    public bool Initialize(ITranslatorProviderConfig config) => true;

    /// <summary>
    /// Always succeeds, putting the target language in brackets before the text.
    /// </summary>
    public TranslateTextResult Translate(string inputText, string fromLang, string toLang) =>
        new() { IsSuccess = true, Text = $"[{toLang}]{inputText}" };

    /// <summary>
    /// Wraps the synchronous result in a completed task.
    /// </summary>
    public Task<TranslateTextResult> TranslateAsync(string inputText, string fromLang, string toLang) =>
        Task.FromResult(Translate(inputText, fromLang, toLang));
}

/// <summary>
/// Each property exercises a different path through the copy: plain and rich text, ignored and
/// URL-backed values, a nested block, block, class and string lists, links, and a content area.
/// </summary>
public class TestPage : PageData
{
    public virtual string Title { get => Get<string>(); set => Set(value); }

    public virtual XhtmlString Body { get => Get<XhtmlString>(); set => Set(value); }

    /// <summary>
    /// Tests expect this value to be copied unchanged, such as "C-1" staying "C-1".
    /// </summary>
    [IgnoreTranslation]
    public virtual string Code { get => Get<string>(); set => Set(value); }

    public virtual string Author { get => Get<string>(); set => Set(value); }

    public virtual string Note { get => Get<string>(); set => Set(value); }

    /// <summary>
    /// Stored as a URL property, and tests expect its value copied untranslated.
    /// </summary>
    [BackingType(typeof(PropertyUrl))]
    public virtual string Website { get => Get<string>(); set => Set(value); }

    public virtual TeaserBlock Teaser { get => Get<TeaserBlock>(); set => Set(value); }

    public virtual IList<TeaserBlock> Teasers { get => Get<IList<TeaserBlock>>(); set => Set(value); }

    public virtual IList<FaqItem> Faq { get => Get<IList<FaqItem>>(); set => Set(value); }

    public virtual IList<string> Tags { get => Get<IList<string>>(); set => Set(value); }

    public virtual LinkItem Link { get => Get<LinkItem>(); set => Set(value); }

    public virtual LinkItemCollection Links { get => Get<LinkItemCollection>(); set => Set(value); }

    public virtual ContentArea Area { get => Get<ContentArea>(); set => Set(value); }
}

/// <summary>
/// Adds nothing, so it differs from TestPage only by type, which the ApplyToDerivedContentTypes
/// setting tests rely on.
/// </summary>
public class DerivedPage : TestPage
{
}

public class TeaserBlock : BlockData
{
    public virtual string Heading { get => Get<string>(); set => Set(value); }
}

/// <summary>
/// Differs from TeaserBlock only by type, so it can be excluded by name while ordinary teasers are
/// still translated.
/// </summary>
public class SharedTeaserBlock : TeaserBlock
{
}

/// <summary>
/// A plain class rather than BlockData, whose Question is translated while Key keeps the source
/// value.
/// </summary>
public class FaqItem
{
    public string? Question { get; set; }

    [IgnoreTranslation]
    public string? Key { get; set; }
}

/// <summary>
/// Plays the AI suggestion service on 127.0.0.1 at a free port: records each request and answers
/// with the next scripted status and JSON body.
/// </summary>
public sealed class ScriptedService : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Answers are consumed in order, one per request, and a dequeued answer is not reused.
    /// </summary>
    private readonly Queue<(int Status, object Body)> _answers;

    /// <summary>
    /// A TcpListener bound to port 0 makes the OS pick a free port, which is read and released
    /// before the HttpListener takes it; serving then runs on a background task that is not
    /// awaited.
    /// </summary>
    public ScriptedService(params (int Status, object Body)[] answers)
    {
        _answers = new Queue<(int, object)>(answers);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public string Url { get; }

    /// <summary>
    /// Each entry holds the request path, the Authorization header (null when absent) and the
    /// parsed JSON body.
    /// </summary>
    public List<(string Path, string? Authorization, JsonElement Body)> Requests { get; } = new();

    /// <summary>
    /// Closing the listener ends the serve loop.
    /// </summary>
    public void Dispose() => _listener.Close();

    /// <summary>
    /// Handles one request at a time in arrival order, so the script needs at least one answer for
    /// each request a test makes.
    /// </summary>
    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            using var reader = new StreamReader(context.Request.InputStream);
            // The request is recorded before the answer is written, so by the time a client has
            // its response, the request is already in Requests.
            Requests.Add((context.Request.Url!.AbsolutePath, context.Request.Headers["Authorization"], JsonDocument.Parse(await reader.ReadToEndAsync()).RootElement));
            var (status, body) = _answers.Dequeue();
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            // The body is written with default System.Text.Json settings, so an anonymous object's
            // property names keep their declared casing.
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body)));
            context.Response.Close();
        }
    }
}
