/*
 * A text range whose Text can be read, a span selected or replaced by start and end positions, and
 * hyphenation points removed.
 */
namespace Ralmevik.Core.Text
{
    public interface IRalmevikRange
    {
        string Text { get; }

        void SelectText(int startPos, int endPos);

        void ReplaceText(int startPos, int endPos, string replacement);

        void RemoveHyphenationPoints();
    }
}
