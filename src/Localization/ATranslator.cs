namespace WELNEVEL.SystemEx.Localization
{
    /// <summary>
    /// Base of a translator: T names the resource and the provider, and Localise looks a key up
    /// through a new instance of T.
    /// </summary>
    public abstract class ATranslator<T> where T : ATranslator<T>, new()
    {
        public abstract string Resource { get; }

        public abstract ITranslationProvider Provider { get; }

        public static string Localise(string key)
        {
            return new T().Provider.Translate(key);
        }
    }
}
