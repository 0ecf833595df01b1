/*
 * Wraps an item whose text field is chosen by ElementType: the subject, or a contact's full name,
 * company name or job title. It reads that field at run time through dynamic binding, builds a new
 * string into Text, and writes Text back into the same field. SelectText and ReplaceText both
 * follow this read, build, write-back order, so after either call Text equals the field's stored
 * value. SelectText also records the element type on the shared ApplicationManager instance.
 */
using Ralmevik.Core.Enums;
using Ralmevik.Core.Manager;

namespace Ralmevik.Core.Text
{
    public class RalmevikTextRange : IRalmevikRange
    {
        private ApplicationManager appManager;
        /// <summary>
        /// These markers are wrapped around the selected span by SelectText.
        /// </summary>
        private string selectionStartChar = "[";
        private string selectionEndChar = "]";
        public RalmevikTextRange(string text,object item,ElementType elementType)
        {
            this.Item = item;
            this.Text = text;
            this.ElementType = elementType;
            appManager = ApplicationManager.GetInstance();

        }
        public object Item { get; set; }

        public ElementType ElementType { get; set; }

        public string Text
        {
            get;
            set;
        }

        /// <summary>
        /// Any other ElementType leaves the result empty. Members are bound at run time, so an Item
        /// without the named property throws.
        /// </summary>
        private string GetItemText()
        {
            string text = string.Empty;
            switch (this.ElementType)
            {
                case ElementType.SUBJECT:
                    text = ((dynamic)Item).Subject;
                    break;
                case ElementType.CONTACT_ITEM_FULL_NAME:
                    text = ((dynamic)Item).FullName;
                    break;
                case ElementType.CONTACT_ITEM_COMPANY_NAME:
                    text = ((dynamic)Item).CompanyName;
                    break;
                case ElementType.CONTACT_ITEM_JOB_TITLE:
                    text = ((dynamic)Item).JobTitle;
                    break;
            }
            return text;
        }

        public void SelectText(int startPos, int endPos)
        {
            // The end marker is inserted first, so startPos still indexes the unmarked text. For
            // example, "hello" with 1 and 3 gives "hel]lo" and then "h[el]lo".
            this.Text = GetItemText().Insert(endPos,selectionEndChar).Insert(startPos, selectionStartChar);
            appManager.CustomSelectionElementType = ElementType;
            ResetItemText() ;
        }
        /// <summary>
        /// Stores Text in the field picked by ElementType. For any other element type nothing is
        /// written.
        /// </summary>
        private void ResetItemText()
        {
            switch (this.ElementType)
            {
                case ElementType.SUBJECT:
                    ((dynamic)Item).Subject = this.Text;
                    break;
                case ElementType.CONTACT_ITEM_FULL_NAME:
                    ((dynamic)Item).FullName = this.Text;
                    break;
                case ElementType.CONTACT_ITEM_COMPANY_NAME:
                    ((dynamic)Item).CompanyName = this.Text;
                    break;
                case ElementType.CONTACT_ITEM_JOB_TITLE:
                    ((dynamic)Item).JobTitle = this.Text;
                    break;
            }
        }

        public void ReplaceText(int startPos, int endPos, string replacement)
        {
            string itemTxt = GetItemText();
            // Keeps the characters before startPos and those from endPos on. For example, "hello"
            // with 1, 3 and "XY" gives "h" + "XY" + "lo" = "hXYlo".
            this.Text = itemTxt.Substring(0, startPos) + replacement  + itemTxt.Substring(endPos);
            ResetItemText();
        }

        public void RemoveHyphenationPoints()
        {
        }
    }
}
