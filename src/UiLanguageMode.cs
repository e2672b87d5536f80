namespace Lorrato.RepoNoiseSuppression
{
    /// <summary>
    /// The panel's language button cycles these by value 0 to 2, so the order and count matter.
    /// </summary>
    public enum UiLanguageMode
    {
        Auto,
        Japanese,
        English
    }
}
