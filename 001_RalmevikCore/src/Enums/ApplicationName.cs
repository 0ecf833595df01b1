/*
 * Two members that pair one product name with Word and with Outlook.
 */
namespace Ralmevik.Core.Enums
{
    public enum ApplicationName
    {
        StyleGuard_Pro_for_Word,
        StyleGuard_Pro_for_Outlook
    }
}
