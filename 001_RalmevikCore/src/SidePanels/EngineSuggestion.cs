namespace Ralmevik.Core.SidePanels
{
    /// <summary>
    /// A finding's type (the response's t). The rest of the code tests the same values as
    /// literals: t == 5 for an unknown word, t == 6 for protection findings.
    /// </summary>
    public enum EngineSuggestionType
    {
        Unknown = 5,
        Protection = 6
    }

    /// <summary>
    /// Where a finding comes from (the response's o). Only WebService's value shows in the code's
    /// literal rules (o == 8, the source of named style guides); the others are only known to
    /// differ.
    /// </summary>
    public enum EngineSuggestionSource
    {
        CoreEngine,
        UserDictionary,
        GuidePlus,
        ML,
        SwedishDictionary,
        WebService = 8,
        AustralianDictionary,
        GermanDictionary
    }
}
