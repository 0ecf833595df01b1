namespace Ralmevik.Core.Entities
{
    /// <summary>
    /// Encapsulates paragraph metadata mirroring built-in Office proofing information.
    /// </summary>
    public class PptParagraphInfo
    {
        /// <summary>
        /// Gets or sets the shape that owns the paragraph.
        /// </summary>
        public Microsoft.Office.Interop.PowerPoint.Shape Shape { get; set; }

        /// <summary>
        /// Gets or sets the zero-based index of the shape on the slide.
        /// </summary>
        public int ShapeIndex { get; set; }

        /// <summary>
        /// Gets or sets the zero-based index of the paragraph within the shape.
        /// </summary>
        public int ParagraphIndexInShape { get; set; }

        /// <summary>
        /// Gets or sets the global zero-based index of the paragraph across the deck.
        /// </summary>
        public int GlobalParagraphIndex { get; set; }

        /// <summary>
        /// Gets or sets the start index of the paragraph relative to the slide text.
        /// </summary>
        public int ParagraphStart { get; set; }

        /// <summary>
        /// Gets or sets the length of the paragraph text.
        /// </summary>
        public int ParagraphLength { get; set; }

        /// <summary>
        /// Gets or sets the paragraph text content.
        /// </summary>
        public string ParagraphText { get; set; }

        /// <summary>
        /// Gets or sets the zero-based slide index that owns the shape.
        /// </summary>
        public int SlideIndex { get; set; }

        /// <summary>
        /// Gets or sets the identifier of the owning slide.
        /// </summary>
        public int SlideId { get; set; }

        /// <summary>
        /// Gets or sets the shape identifier used as part of shape keys.
        /// </summary>
        public int ShapeId { get; internal set; }
    }
}
