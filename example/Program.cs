/*
 * Does the host's part for the plug-in, as a site's start-up and the Language Manager would: builds
 * a host from appsettings.json with the CMS stand-in and the plug-in's registrations, starts it (bad
 * override settings stop it here), creates one English page, and translates it into Swedish through
 * ILanguageBranchManager with AiTranslatorProvider as the active translator. Prints the result and
 * the Swedish branch's properties.
 */
using System.Globalization;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Labs.LanguageManager.Business;
using EPiServer.Labs.LanguageManager.Configuration;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Example;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Talrinix.Optimizely.AIAssistant.LanguageManager;

var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddCmsStandIn();
builder.Services.AddLanguageManagerAIAssistant();
builder.Services.AddLanguageManagerOverrides(builder.Configuration);
using var host = builder.Build();
try
{
    await host.StartAsync();
}
catch (OptionsValidationException e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}

ServiceLocator.SetServiceProvider(host.Services);
SiteDefinition.Current = new SiteDefinition { Name = "Example", SiteUrl = new Uri("http://localhost/") };
host.Services.GetRequiredService<LanguageManagerConfig>().ActiveTranslatorProvider.ProviderTypeName = typeof(AiTranslatorProvider).AssemblyQualifiedName;
var languages = host.Services.GetRequiredService<LanguageBranchRepository>();
languages.Save(new LanguageBranch("en"));
languages.Save(new LanguageBranch("sv"));

var repository = host.Services.GetRequiredService<IContentRepository>();
var page = new ArticlePage
{
    Name = "About us",
    ParentLink = ContentReference.RootPage,
    Language = CultureInfo.GetCultureInfo("en"),
    Heading = "Who we are",
    Body = new XhtmlString("<p>We make tools for editors.</p>"),
    ProductCode = "AB-100",
    Author = "Ann Smith",
    PublishDate = new DateTime(2026, 12, 1)
};
page.Property["PageURLSegment"].Value = "about-us";
var link = repository.Save(page, SaveAction.Publish, AccessLevel.NoAccess);

var result = await host.Services.GetRequiredService<ILanguageBranchManager>()
    .TranslateAndCopyDataFromMasterBranch(link, "en", "en", "sv", "sv");
Console.WriteLine($"Translated: {result.Result}, Swedish branch: {result.ContentLink}");
foreach (var property in repository.Get<IContent>(link, CultureInfo.GetCultureInfo("sv")).Property)
{
    Console.WriteLine($"  {property.Name}: {property.Value}");
}

await host.StopAsync();
return 0;
