/*
 * Holds one proofing result rebuilt from the service reply: the reply's short-named fields plus
 * where the result sits in the host document. That location is a Word Range with start and end
 * offsets, or a PowerPoint TextRange2 with slide, shape and paragraph indexes.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;
using System;

namespace Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties
{
    public class ReConstructedApiResponse
    {
        public int textId { get; set; }
        public string b { get; set; }
        public string n { get; set; }
        public string i { get; set; }
        public int o { get; set; }
        public string c { get; set; }
        public int l { get; set; }
        public string s { get; set; }
        public int t { get; set; }

        public string oi { get; set; }
        public string u { get; set; }
        public string oe { get; set; }
        public int ct { get; set; }
        public string imageUrl { get; set; }
        public string iconFilename { get; set; }
        public Occurance occurance { get; set; }
        /// <summary>
        /// WordRange and PPRange hold live Office interop objects, not copies of the text.
        /// </summary>
        public Range WordRange { get; set; }

        public int rangeStart { get; set; }

        public int rangeEnd { get; set; }

        public TextRange2 PPRange { get; set; }

        public int EndOfRange { get; set; }
        /// <summary>
        /// Set to local time when the object is constructed.
        /// </summary>
        public DateTime CreatedOn { get; set; } = DateTime.Now;

        public int SlideIndex { get; set; }
        public int ShapeId { get; set; }
        public int ParagraphIndexInShape { get; set; }

    }

    public class Occurance
    {
        public int p { get; set; }
        public int e { get; set; }
        public int l { get; set; }
    }
}
