using Microsoft.Office.Interop.Word;

namespace Ralmevik.Core.Utils
{
    /// <summary>
    /// Remembers a range's start and end so the range can be put back, shifted by a length delta.
    /// </summary>
    public sealed class WordRangeAnchor
    {
        /// <summary>
        /// Keeps the same Range object, so Restore moves that object rather than making a new one.
        /// </summary>
        private readonly Range range;
        private readonly int start;
        private readonly int end;

        public WordRangeAnchor(Range range)
        {
            this.range = range;
            this.start = range.Start;
            this.end = range.End;
        }

        /// <summary>
        /// Shifts both ends by the same delta; for example, start 10, end 15 and delta -2 give 8 to
        /// 13.
        /// </summary>
        public void Restore(int lengthDelta)
        {
            range.SetRange(this.start + lengthDelta, this.end + lengthDelta);
        }
    }
}
