/*
 * Holds a span, given by Start and End positions, together with its plain text, and compares two
 * spans by value.
 */
namespace Ralmevik.Core.Text
{
    public class BloatedChar
    {
        public BloatedChar(int start,int end, string plainText)
        {
            this.Start = start;
            this.End = end;
            this.PlainText = plainText;
        }
        public int Start { get; set; }
        public int End { get; set; }
        public string PlainText { get; set; }

        /// <summary>
        /// A null argument or any object that is not a BloatedChar gives false. Otherwise all three
        /// properties must match, with PlainText compared by string value, so two null texts count
        /// as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool isObjectEquals = false;
            if(obj is BloatedChar)
            {
                BloatedChar other = obj as BloatedChar;
                if (this.Start == other.Start && this.End == other.End &&
                    this.PlainText == other.PlainText)
                    isObjectEquals = true;
            }
            return isObjectEquals;
        }

    }
}
