/*
 * Stand-in for small CMS services: save flags, read-only objects, the preferred content language,
 * logging and the service locator behind Injected<T>.
 */
using System.Globalization;

namespace EPiServer.DataAccess
{
    [Flags]
    public enum SaveAction
    {
        None = 0,
        Save = 1,
        Publish = 2,
        ForceNewVersion = 4,
        ForceCurrentVersion = 8,
        SkipValidation = 16,
        DelayedPublish = 32,
        SkipSetCommonDraft = 64
    }
}

namespace EPiServer.Data.Entity
{
    public interface IReadOnly
    {
        object CreateWritableClone();
    }
}

namespace EPiServer.Globalization
{
    public static class ContentLanguage
    {
        public static CultureInfo PreferredCulture { get; set; } = CultureInfo.GetCultureInfo("en");
    }
}

namespace EPiServer.Logging
{
    public interface ILogger
    {
        void Error(string message);
    }

    public static class LogManager
    {
        public static ILogger GetLogger() => new ConsoleLogger();

        private sealed class ConsoleLogger : ILogger
        {
            public void Error(string message) => Console.Error.WriteLine(message);
        }
    }
}

namespace EPiServer.ServiceLocation
{
    public static class ServiceLocator
    {
        public static IServiceProvider Current { get; private set; }

        public static void SetServiceProvider(IServiceProvider serviceProvider) => Current = serviceProvider;
    }

    /// <summary>Resolves the service when it is read; null when nobody registered it.</summary>
    public struct Injected<T> where T : class
    {
        public readonly T Service => ServiceLocator.Current?.GetService(typeof(T)) as T;
    }
}
