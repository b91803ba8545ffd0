using System;
using System.Resources;

namespace WELNEVEL.SystemEx.Localization
{
    /// <summary>
    /// Reads the strings of a resource class generated from a .resx file, in the current UI
    /// culture.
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
}
