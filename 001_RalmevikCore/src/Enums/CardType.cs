/*
 * Single-member enum; PlainLanguage has the implicit value 0.
 */
namespace Ralmevik.Core.Enums
{
    public enum CardType
    {
        PlainLanguage
    }
}
