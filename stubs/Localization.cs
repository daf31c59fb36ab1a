/*
 * Stand-in for WELNEVEL.SystemEx.Localization, the maker's translation classes (not served): a
 * translator names a provider, and a resx provider looks keys up in a resources class.
 */
using System;
using System.ComponentModel;
using System.Resources;

namespace WELNEVEL.SystemEx.Localization
{
    public interface ITranslationProvider
    {
        string Translate(string key);
    }

    public abstract class ATranslator<T> where T : ATranslator<T>, new()
    {
        public abstract string Resource { get; }

        public abstract ITranslationProvider Provider { get; }

        public static string Localise(string key)
        {
            return new T().Provider.Translate(key);
        }
    }

    /// <summary>
    /// Looks keys up in the resources class given, through a ResourceManager named after it.
    /// </summary>
    public class ResxTranslationProvider : ITranslationProvider
    {
        private readonly ResourceManager _resourceManager;

        public ResxTranslationProvider(Type resourceType)
        {
            _resourceManager = new ResourceManager(resourceType);
        }

        public string Translate(string key)
        {
            return _resourceManager.GetString(key);
        }
    }

    /// <summary>
    /// A description that is the translation of its key by the translator type given.
    /// </summary>
    public class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        private readonly string _key;
        private readonly Type _translatorType;

        public LocalizedDescriptionAttribute(string key, Type translatorType)
        {
            _key = key;
            _translatorType = translatorType;
        }

        public override string Description
        {
            get
            {
                object translator = Activator.CreateInstance(_translatorType);
                var provider = (ITranslationProvider)_translatorType.GetProperty("Provider").GetValue(translator);
                return provider.Translate(_key);
            }
        }
    }
}
