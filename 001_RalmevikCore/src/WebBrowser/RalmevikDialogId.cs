namespace Ralmevik.Core.WebBrowser
{
    /// <summary>
    /// Members number 0 to 5 in order, so inserting one renumbers those after it.
    /// </summary>
    public enum RalmevikDialogId
    {
        STARTUP,
        PROOFING,
        PELRILOR_ABOUT,
        RALMEVIK_ABOUT,
        PELRILOR_LOGIN,
        PELRILOR_LOGGED_IN
    }
}
