/*
 * Marks properties to leave out of translation, and applies to overrides through inheritance.
 */
using System;

namespace Talrinix.Optimizely.AIAssistant.LanguageManager
{
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class IgnoreTranslationAttribute : Attribute
    {
    }
}
