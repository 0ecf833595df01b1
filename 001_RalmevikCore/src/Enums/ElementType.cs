/*
 * Four element kinds, values 0 to 3; three share the CONTACT_ITEM_ prefix.
 */
namespace Ralmevik.Core.Enums
{
    public enum ElementType
    {
        SUBJECT,
        CONTACT_ITEM_FULL_NAME,
        CONTACT_ITEM_COMPANY_NAME,
        CONTACT_ITEM_JOB_TITLE
    }
}
