/*
 * UnknownWord is pinned to 5, the same number as EngineSuggestionType.Unknown.
 */
namespace Ralmevik.Core.Enums
{
    public enum ErrorType
    {
        UnknownWord = 5
    }
}
