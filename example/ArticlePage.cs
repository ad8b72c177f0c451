/*
 * The example's small content model: a page with text, rich text, a product code that is never
 * translated, an author that the settings preserve, and a publish date.
 */
using EPiServer.Core;
using Talrinix.Optimizely.AIAssistant.LanguageManager;

namespace Example;

public class ArticlePage : PageData
{
    public virtual string Heading { get => Get<string>(); set => Set(value); }

    public virtual XhtmlString Body { get => Get<XhtmlString>(); set => Set(value); }

    [IgnoreTranslation]
    public virtual string ProductCode { get => Get<string>(); set => Set(value); }

    public virtual string Author { get => Get<string>(); set => Set(value); }

    public virtual DateTime PublishDate { get => Get<DateTime>(); set => Set(value); }
}
