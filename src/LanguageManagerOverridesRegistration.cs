/*
 * Wires the overrides into dependency injection: it binds the options from configuration,
 * registers the validator so bad settings stop the host at start-up, and swaps in
 * LanguageBranchManager as the ILanguageBranchManager implementation.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace Talrinix.Optimizely.AIAssistant.LanguageManager;

public static class LanguageManagerOverridesRegistration
{
    public static IServiceCollection AddLanguageManagerOverrides(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services
            .AddOptions<LanguageManagerOverrideOptions>()
            .Bind(configuration.GetSection(LanguageManagerOverrideOptions.SectionName))
            .ValidateOnStart();

        // TryAddEnumerable keeps a second call from registering the same validator twice.
        services.TryAddEnumerable(
            ServiceDescriptor.Singleton<
                IValidateOptions<LanguageManagerOverrideOptions>,
                LanguageManagerOverrideOptionsValidator>());

        // Replace removes the first existing registration of the interface and adds this transient
        // one.
        services.Replace(ServiceDescriptor.Transient<
            EPiServer.Labs.LanguageManager.Business.ILanguageBranchManager,
            LanguageBranchManager>());

        return services;
    }
}
