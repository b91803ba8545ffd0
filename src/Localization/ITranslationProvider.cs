namespace WELNEVEL.SystemEx.Localization
{
    /// <summary>
    /// Answers the text for a key.
    /// </summary>
    public interface ITranslationProvider
    {
        string Translate(string key);
    }
}
