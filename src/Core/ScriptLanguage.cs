namespace PilotGH.Core
{
    /// <summary>
    /// Language of a script component, detected from its type name or code.
    /// </summary>
    public enum ScriptLanguage
    {
        Unknown,
        Python,
        CSharp,
        VB
    }
}
