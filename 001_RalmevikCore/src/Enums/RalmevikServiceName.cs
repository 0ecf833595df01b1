/*
 * Two lowercase members, proofing (0) and hyphenation (1); ToString yields these exact spellings.
 */
namespace Ralmevik.Core.Enums
{
    public enum RalmevikServiceName
    {
        proofing,
        hyphenation
    }
}
