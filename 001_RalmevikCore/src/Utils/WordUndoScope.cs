using System;
using Microsoft.Office.Interop.Word;

namespace Ralmevik.Core.Utils
{
    /// <summary>
    /// Groups the edits made while the scope is open into one custom undo record,
    /// unless a custom record is already being recorded.
    /// </summary>
    public sealed class WordUndoScope : IDisposable
    {
        /// <summary>
        /// Null when this scope did not start a record, so Dispose ends only a record it opened
        /// itself.
        /// </summary>
        private UndoRecord record;

        public WordUndoScope(Document document, string name)
        {
            UndoRecord r = document.Application.UndoRecord;
            // A custom record already running is left alone, so nested scopes join the outer undo
            // step.
            if (r == null || r.IsRecordingCustomRecord) return;

            r.StartCustomRecord(name);
            this.record = r;
        }

        /// <summary>
        /// Safe to call twice, because the record is cleared before it is ended.
        /// </summary>
        public void Dispose()
        {
            UndoRecord r = this.record;
            this.record = null;
            if (r == null) return;

            r.EndCustomRecord();
        }
    }
}
