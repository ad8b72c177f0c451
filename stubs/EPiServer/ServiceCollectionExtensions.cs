/*
 * Stand-in for the CMS's own start-up: registers the in-memory CMS and Language Manager services
 * that a site's start-up would get from the CMS.
 */
using EPiServer.Construction;
using EPiServer.Construction.Internal;
using EPiServer.DataAbstraction;
using EPiServer.Labs.LanguageManager.Business.Providers;
using EPiServer.Labs.LanguageManager.Configuration;
using EPiServer.Web;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.ServiceLocation;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Unlike the CMS's own start-up, this does not set ServiceLocator.Current, so
    /// Injected&lt;T&gt; finds nothing until the host builds the provider and passes it to
    /// ServiceLocator.SetServiceProvider.
    /// </summary>
    public static IServiceCollection AddCmsStandIn(this IServiceCollection services)
    {
        services.AddOptions<UrlSegmentOptions>();
        services.AddSingleton<ContentRepository>();
        services.AddSingleton<IContentRepository>(provider => provider.GetRequiredService<ContentRepository>());
        services.AddSingleton<IContentVersionRepository>(provider => provider.GetRequiredService<ContentRepository>());
        services.AddSingleton<LanguageBranchRepository>();
        services.AddSingleton<ILanguageBranchRepository>(provider => provider.GetRequiredService<LanguageBranchRepository>());
        services.AddSingleton<ContentLanguageSettingRepository>();
        services.AddSingleton<IContentLanguageSettingsHandler>(provider => provider.GetRequiredService<ContentLanguageSettingRepository>());
        services.AddSingleton<ContentModelRegistry>();
        services.AddSingleton<IContentTypeRepository>(provider => provider.GetRequiredService<ContentModelRegistry>());
        services.AddSingleton<IPropertyDefinitionRepository>(provider => provider.GetRequiredService<ContentModelRegistry>());
        services.AddSingleton<IPropertyDataFactory>(provider => provider.GetRequiredService<ContentModelRegistry>());
        services.AddSingleton<IBlockPropertyFactory>(provider => provider.GetRequiredService<ContentModelRegistry>());
        services.AddSingleton<IPropertyBlockBuilder>(provider => provider.GetRequiredService<ContentModelRegistry>());
        services.AddSingleton<LanguageManagerConfig>();
        services.AddSingleton<ILanguageManagerConfig>(provider => provider.GetRequiredService<LanguageManagerConfig>());
        services.AddSingleton<IMachineTranslatorManager, MachineTranslatorManager>();
        services.AddSingleton<IUrlSegmentGenerator, UrlSegmentGenerator>();
        return services;
    }
}
