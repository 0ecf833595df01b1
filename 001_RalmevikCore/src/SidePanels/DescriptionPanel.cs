/*
 * Renders one proofing suggestion as an HTML card inside a hosted WebBrowser, and turns clicks on
 * that card into editing and navigation calls. LoadHtmlText picks the description text, and
 * ConvertToCard builds the card markup with help from GetModifiedResponseString, GetParagraphData
 * and GetCSSStyleClass. WrapIntoHTML then adds the head and stylesheet before the result is
 * assigned to the browser. Each page load raises DocumentCompleted, which attaches Button_Click to
 * every button on the new page. Button_Click sends Next and Previous to the Word or PowerPoint
 * manager. It treats any other button's id as replacement text, then reloads the panel with only
 * the navigation buttons.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using MSWord = Microsoft.Office.Interop.Word;

using System.Reflection;
using Ralmevik.Core;
using Ralmevik.Core.Manager;
using Ralmevik.Core.RestAPIProofing;
using ProofingAPIResponseProperties = Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;
using Ralmevik.Core.Utils;


namespace Ralmevik.Core.SidePanels
    {

    /// <summary>
    /// The shared panel is reached through Instance. The public constructor can still create
    /// separate panels, each with its own browser and handlers.
    /// </summary>
    public class DescriptionPanel : UserControl
    {
        /// <summary>
        /// Backing field for Instance, which fills it on first read whenever it is null.
        /// </summary>
        public static DescriptionPanel _instance = null;
        /// <summary>
        /// Both managers are fetched in the constructor. appManager.IsPowerPointApplication decides
        /// which of the two receives navigation and replacement calls.
        /// </summary>
        private ApplicationManager appManager;
        private ApplicationManagerPpt appManagerPpt;
        private static readonly ILog logger = LogManager.GetLogger(typeof(DescriptionPanel));
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.WebBrowser webBrowser;
        private System.Windows.Forms.Label lblTotalMatches;
        private System.Windows.Forms.Label lblChars;
        /// <summary>
        /// InitializeComponent must run before the event subscription, because it is what creates
        /// webBrowser.
        /// </summary>
        public DescriptionPanel()
        {

            InitializeComponent();
            appManager = ApplicationManager.GetInstance();
            appManagerPpt = ApplicationManagerPpt.GetInstance();
            webBrowser.DocumentCompleted +=
            new WebBrowserDocumentCompletedEventHandler(WebBrowser_DocumentCompleted);

        }
        /// <summary>
        /// Lazily creates the panel on first access and returns that same object on later reads
        /// while the field stays set.
        /// </summary>
        public static DescriptionPanel Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new DescriptionPanel();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Runs after every page load, including the empty page that LoadHtmlText assigns before
        /// the real card. The buttons of the fresh document need handlers each time, because
        /// elements from an earlier page are replaced. Elements with other tags get no handler.
        /// </summary>
        void WebBrowser_DocumentCompleted(object sender,
           WebBrowserDocumentCompletedEventArgs e)
        {
            System.Windows.Forms.WebBrowser webBrowser = (System.Windows.Forms.WebBrowser)sender;
            if (webBrowser.Document != null)
            {
                // Every button gets the same handler, and Button_Click tells them apart only by
                // their id attribute.
                foreach (var element in webBrowser.Document.GetElementsByTagName("button"))
                {
                    ((HtmlElement)element).Click += new HtmlElementEventHandler(Button_Click);
                }
            }
        }
        /// <summary>
        /// Routes a click by the element's id. The two fixed navigation ids move between cards, and
        /// any other id is taken as the suggestion text to insert into the document.
        /// </summary>
        private void Button_Click(object sender, HtmlElementEventArgs e)
        {
            HtmlElement element = sender as HtmlElement;
            if (element != null)
            {
                // Suggestion ids were HTML-encoded when written by GetParagraphData. The HTML
                // parser decodes entities, so the value read back is the plain suggestion text.
                string clickedId = element.GetAttribute("id");

                if (clickedId == "btnNext")
                {
                    // The (false, true) and (true, false) argument pairs are the only difference
                    // between the Next and Previous branches. Each pair is sent to whichever
                    // manager matches the host application.
                    if (!appManager.IsPowerPointApplication)
                    {
                        appManager.NavigateCardsInDescriptionPane(false, true);
                    }
                    else
                    {
                        appManagerPpt.NavigateCardsInDescriptionPane_PPT(false, true);
                    }
                }
                else if (clickedId == "btnPrevious")
                {
                    if (!appManager.IsPowerPointApplication)
                    {
                        appManager.NavigateCardsInDescriptionPane(true, false);
                    }
                    else
                    {
                        appManagerPpt.NavigateCardsInDescriptionPane_PPT(true, false);
                    }
                }
                else
                {
                    var menuFunctions = new ContextMenuFunctions();
                    // replacementText is a static field, so the suggestion reaches ReplaceText
                    // through shared state that is set just before the call.
                    ContextMenuFunctions.replacementText = clickedId;
                    if (!appManager.IsPowerPointApplication)
                    {
                        menuFunctions.ReplaceText();
                    }
                    else
                    {
                        menuFunctions.ReplaceText_PPT();
                    }
                    // Passing null builds a page that holds only the Previous and Next buttons, so
                    // the applied suggestion cannot be clicked a second time.
                    LoadHtmlText(null);
                }



            }

        }

        /// <summary>
        /// async void, so callers cannot await it or see its exceptions. Failures from building or
        /// loading the card are caught and logged here instead. Assigning DocumentText raises
        /// DocumentCompleted, which rewires the buttons.
        /// </summary>
        public async void LoadHtmlText(ProofingAPIResponseProperties.ReConstructedApiResponse response)
        {
            try
            {
                // A null response gives an empty description. A response whose i is null or empty
                // gives "No Description". Otherwise i is used as it stands.
                string data = response != null ? (string.IsNullOrEmpty(response.i) ? "No Description" : response.i) : "";
                var modifiedWebData = await ConvertToCard(data, response);
                // Clear the browser content
                webBrowser.DocumentText = string.Empty;

                // Wait asynchronously (avoid UI freeze)
                await Task.Delay(100);

                // Load the new content AFTER the delay
                webBrowser.DocumentText = modifiedWebData;
            }
            catch (Exception ex)
            {
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", ex);
            }
        }

        /// <summary>
        /// With a null response, builds only the two navigation buttons. Otherwise builds a card
        /// with the found text, a source icon, optional suggestion buttons, a separator, the
        /// description and the navigation buttons. Either way the markup is passed through
        /// WrapIntoHTML. The method awaits nothing.
        /// </summary>
        private async Task<string> ConvertToCard(string webData, ProofingAPIResponseProperties.ReConstructedApiResponse response)
        {
            string cardData = string.Empty;
            if (response == null)
            {

                cardData = "<div>" +
                             "<button class=\"navigate\" id=\"btnPrevious\">Previous</button>" +
                             "<button class=\"navigate\" style=\"float: right;\" id=\"btnNext\">Next</button>" +
                         "</div>";

            }
            else
            {
                string correctionType;
                if (!string.IsNullOrEmpty(response.b))
                {
                    // Keeps the last two characters of b as the correction type. For example,
                    // "1085" gives "85", and a one-character "7" stays "7" because Math.Max keeps
                    // the start index at zero.
                    correctionType = response.b.Substring(Math.Max(0, response.b.Length - 2));
                }
                else
                {
                    correctionType = "";
                }

                // The card class is "warning" for a Protection type whose correction type is
                // neither "85" nor "80", "unknown" for the Unknown type, and "other" for any
                // remaining type. Protection cards with "80" or "85" get no extra class. For
                // "other" cards where s differs from c, s is struck through and a second row lists
                // the suggestion buttons. Otherwise s is shown plain and no buttons are shown.
                // webData is inserted as markup, not encoded.
                cardData = "<div>" +
                           "<div class=\"card " + (response.t == (int)EngineSuggestionType.Protection && correctionType != "85" && correctionType != "80" ? "warning" : "") + (response.t == (int)EngineSuggestionType.Unknown ? "unknown" : "") + (response.t != (int)EngineSuggestionType.Unknown && response.t != (int)EngineSuggestionType.Protection ? "other" : "") + "\"" + ">" +
                           "<div style=\"width: 100%;\">" +
                           "<div>" +
                               "<table style=\"width: 100%;\">" +
                                   "<tr>" +
                                       "<td style=\"width: 85%;\">" + (response.t != (int)EngineSuggestionType.Unknown && response.t != (int)EngineSuggestionType.Protection && response.s != response.c ? "<span style='color:red;text-decoration:line-through' class=\"find\"><span style=\"color: black\">" + WebUtility.HtmlEncode(GetModifiedResponseString(response.s)) + "</span>" : "<span class=\"find\">" + WebUtility.HtmlEncode(response.s)) + "</span>" + "</td>" +
                                       "<td style=\"width: 15%;\">" + "<span class=\"" + GetCSSStyleClass(response) + "\"></span>" + "</td>" +
                                   "</tr>" +
                                    (response.t != (int)EngineSuggestionType.Unknown && response.t != (int)EngineSuggestionType.Protection && response.s != response.c ? "<tr><td style=\"width= 100%\">" + "<span class=\"find\">" + GetParagraphData(response.c) + "</span>" + "</td></tr>" : "") +
                               "</table>" +
                           "</div>" +
                           "<hr></hr>" +
                           "<div class=\"info-text\">" +
                               "<span>" + webData + "</span>" +
                               "<br>" +
                           "</div>" +
                           "</div>" +
                           "</div>" +
                             "<button class=\"navigate\" id=\"btnPrevious\">Previous</button>" +
                             "<button class=\"navigate\" style=\"float: right;\" id=\"btnNext\">Next</button>" +
                           "</div>";

            }

            return WrapIntoHTML(cardData);
        }

        /// <summary>
        /// Turns the suggestions parsed from c into clickable buttons that are styled by the
        /// "correct" class. An empty list yields an empty string.
        /// </summary>
        private string GetParagraphData(string c)
        {
            var suggestions = PelrilorSettingsUtils.GetStringArrayFromResponse(c);
            var result = new StringBuilder();
            int count = 0;
            foreach (var item in suggestions)
            {
                count += 1;
                // The id carries the encoded suggestion that Button_Click reads back. The label
                // shows "[space]" for an empty or whitespace-only suggestion, so the button still
                // has visible text.
                result.Append("<button class= \"correct\" id=\"" + WebUtility.HtmlEncode(item) + "\">" + (string.IsNullOrWhiteSpace(item) ? "[space]" : WebUtility.HtmlEncode(item)) + "</button>");
                // The separator goes only between buttons. For example, three suggestions get two
                // separators and none after the last.
                if (count < suggestions.Count)
                {
                    result.Append("</br>");
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Makes found text that has no letters or digits readable by naming its spaces. Null gives
        /// an empty string. The caller HTML-encodes the result.
        /// </summary>
        private string GetModifiedResponseString(string foundText)
        {
            string result = string.Empty;
            if (foundText != null)
            {
                if (!foundText.Any(char.IsLetterOrDigit))
                {
                    // Exactly two spaces become "[double space]". Any other text containing spaces
                    // has each space replaced, so " ," gives "[space]," and three spaces give
                    // "[space][space][space]". Text without spaces, including "", is returned
                    // unchanged.
                    result = foundText.Contains(" ") ? foundText == "  " ? "[double space]" : foundText.Replace(" ", "[space]") : foundText;
                }
                else
                {
                    result = foundText;
                }
            }

            return result;
        }

        /// <summary>
        /// Chooses the icon classes for the card by the suggestion's source in o. The names
        /// returned must match selectors in WrapIntoHTML's stylesheet. An empty string means no
        /// icon, which is the result for the Word dictionary, for unlisted sources and for
        /// unmatched types.
        /// </summary>
        private string GetCSSStyleClass(ProofingAPIResponseProperties.ReConstructedApiResponse response)
        {
            string style = "";

            switch (response.o)
            {
                case (int)Enums.PointOfOrderStatus.ShowUserDictionary: // Own User Dixtionary
                    // Within the user's own dictionary, only the UnknownWord type gets the add
                    // icon. Every other type gets the primary dictionary image.
                    style = response.t == (int)Enums.ErrorType.UnknownWord ? "imgAdd imgDisplay spriteImages" : "primaryDictionary imgDisplay spriteImages";
                    break;
                case (int)Enums.PointOfOrderStatus.CompanyDictionary: // Admin Dictionary
                    style = "imgAdmin imgDisplay spriteImages";
                    break;
                case (int)Enums.PointOfOrderStatus.DocumentDictionary: // Document Dictionary
                    style = "imgLocalStyle imgDisplay spriteImages";
                    break;
                case (int)Enums.PointOfOrderStatus.MicrosoftWordDictionary: // MS Word Dictionary
                    style = "";
                    break;
                case (int)Enums.PointOfOrderStatus.Resources: // Resources
                    {
                        // ProfileLangCode must have at least two characters, or Substring throws.
                        // Only the first two characters are compared, with case ignored.
                        string countryCode = ProofingRestAPI.ProfileLangCode.Substring(0, 2);

                        string correctionType;
                        if (!string.IsNullOrEmpty(response.b))
                        {
                            correctionType = response.b.Substring(Math.Max(0, response.b.Length - 2));
                        }
                        else
                        {
                            correctionType = "";
                        }

                        switch (response.t)
                        {
                            case (int)Enums.CardType.PlainLanguage: // Plain Language Suggestions

                                // The Plain Language icon appears only for correction types "90"
                                // and "91". Only "no" selects the Norwegian sprite, and every
                                // other language, "en" included, gets the English one.
                                if (correctionType == "90" || correctionType == "91")
                                {
                                    switch (countryCode.ToLower())
                                    {
                                        case "en":
                                            style = "imgPlainLanguageEN_US imgDisplay spriteImages";
                                            break;
                                        case "no":
                                            style = "imgPlainLanguage_NO imgDisplay spriteImages";
                                            break;
                                        default:
                                            style = "imgPlainLanguageEN_US imgDisplay spriteImages";
                                            break;
                                    };
                                }
                                break;
                            case (int)EngineSuggestionType.Protection: // Usage/Punctuation

                                // Correction type "80" picks the usage icon by language.
                                // Protection cards with other correction types fall through to
                                // "85" or keep an empty style.
                                if (correctionType == "80")
                                {
                                    switch (countryCode.ToLower())
                                    {
                                        case "en":
                                            style = "imgUsage_EN_US imgDisplay spriteImages";
                                            break;
                                        case "no":
                                            style = "imgUsage_NO imgDisplay spriteImages";
                                            break;
                                        default:
                                            style = "imgUsage_EN_US imgDisplay spriteImages";
                                            break;
                                    };
                                }
                                else if (correctionType == "85") // Tones
                                {
                                    // Both branches of this condition give the same class, so the
                                    // language has no effect for correction type "85".
                                    style = (countryCode.ToLower() == "en") ? "imgSynonyms-EN-US imgDisplay spriteImages" : "imgSynonyms-EN-US imgDisplay spriteImages";
                                }
                                break;

                        }
                        break;
                    }
                case (int)Enums.PointOfOrderStatus.WebServices: // Web Services
                    style = "primaryDictionary imgDisplay spriteImages";
                    break;
                case (int)Enums.PointOfOrderStatus.PrecisePartnerList: // Precise partner dictionaries
                    // Short codes and full names are matched exactly and case-sensitively, so a
                    // name differing only in case falls to the default branch.
                    string sourceName = response.n;
                    switch (sourceName)
                    {
                        case "AP":
                        case "Associated Press Stylebook":
                            style = "imgAP imgDisplay spriteImages";
                            break;

                        case "CP":
                        case "Canadian Press stylebooks":
                            style = "imgCP imgDisplay spriteImages";
                            break;

                        case "NYT":
                            style = "imgNYT imgDisplay spriteImages";
                            break;

                        default:
                            // The fragment test lowercases the name first, so it matches
                            // regardless of case. Null or empty names skip the test and get the
                            // primary dictionary image.
                            if (!string.IsNullOrEmpty(sourceName) && sourceName.ToLower().IndexOf("webster") > -1)
                            {
                                style = "imgWebster imgDisplay spriteImages";
                            }
                            else
                            {
                                style = "primaryDictionary imgDisplay spriteImages";
                            }
                            break;
                    }

                    break;
                default:
                    break;
            }
            return style;
        }


        /// <summary>
        /// Prepends a head with the charset, rendering mode and stylesheet to the card markup and
        /// wraps the markup in a body. The result has no html element.
        /// </summary>
        private string WrapIntoHTML(string cardData)
        {
            // The X-UA-Compatible meta asks the WebBrowser control to render in IE9 mode. Each
            // img* class shifts one shared sprite strip horizontally, and imgDisplay cuts out a
            // 16x16 window. For example, imgAdd at -16px shows the strip's second cell.
            string htmlStart = "<head><meta charset=\"UTF-8\"><meta http-equiv=\"X-UA-Compatible\" content=\"IE=9\" />" +
                               "<style>\r\n@font-face {\r\n\tfont-family: 'Nimbus Sans';\r\n\tsrc: url('https://fonts.example/NimbusSans/NimbusSans-Regular.woff') format('woff');\r\n\tfont-weight: normal;\r\n\tfont-style: normal;\r\n}\r\n\r\nbody {\r\n\tfont-family: 'Nimbus Sans', sans-serif;\r\n\tbackground-color: #F5F5F5;\r\n}\r\n\r\n.card {\r\n\tdisplay: flex;\r\n\tflex-wrap: wrap; /* Ensure child elements wrap to the next line */\r\n\tbackground-color: white;\r\n\t-webkit-box-shadow: 0 4px 8px 0 lightgray;\r\n\t-moz-box-shadow: 0 4px 8px 0 lightgray;\r\n\tbox-shadow: 0 4px 8px 0 lightgray;\r\n\tmargin: 10px;\r\n\tpadding: 15px;\r\n\tborder-radius: 10px;\r\n}\r\n\r\n.warning {\r\n\tbackground-color: #d7e6f9;\r\n\tborder: 1px solid #ff0000;\r\n}\r\n\r\n.unknown {\r\n\tbackground-color: #d7e6f9;\r\n\tborder: 1px solid orange;\r\n}\r\n\r\n.other {\r\n\tbackground-color: #d7e6f9;\r\n\tborder: 1px solid transparent;\r\n}\r\n\r\n.title {\r\n\twidth: 100%; /* Ensure the title spans the entire width */\r\n\tdisplay: flex;\r\n\tflex-direction: row;\r\n}\r\n\r\n.find {\r\n\tfont-size: 18px;\r\n    flex-grow: 1; /* Take up remaining space */\r\n}\r\n\r\n.info-text {\r\n\tcolor: gray;\r\n\tfont-size: 16px;\r\n\tmargin-top: 10px;\r\n\twidth: 100%;\r\n}\r\n\r\n.spriteImages {\r\n\tbackground: url(https://cdn.example/client/gfx/sourceIcons.png) no-repeat;\r\n\tdisplay: block;\r\n\tfloat: right;\r\n}\r\n\r\n.img3rdPartyNoUrl { \r\n\tbackground-position: 0px 0px !important;\r\n}\r\n " +
                               "\r\n.imgAdd { \r\n\tbackground-position: -16px 0px !important;\r\n} " +
                               "\r\n\r\n.imgAdmin { \r\n\tbackground-position: -32px 0px !important;\r\n} " +
                               "\r\n\r\n.imgAP { \r\n\tbackground-position: -48px 0px !important;\r\n} " +
                               "\r\n\r\n.imgJustAdded { \r\n\tbackground-position: -62px 0px !important;\r\n} " +
                               "\r\n\r\n.imgLocalStyle { \r\n\tbackground-position: -78px 0px !important;\r\n}" +
                               "\r\n\r\n.imgnoSource { \r\n\tbackground-position: -94px 0px !important;\r\n} " +
                               "\r\n\r\n.imgPlainLanguage_NO { \r\n\tbackground-position: -110px 0px !important;\r\n}" +
                               "\r\n \r\n.imgPlainLanguageEN_US {\r\n    background-position: -128px 0px !important;\r\n}\r\n" +
                               "\r\n.imgSynonyms-EN-US {\r\n    background-position: -147px 0px !important;\r\n}\r\n" +
                               "\r\n.imgUnknown {\r\n    background-position: -164px 0px !important;\r\n}\r\n" +
                               "\r\n.imgUrl { \r\n\tbackground-position: -174px 0px !important;\r\n} " +
                               "\r\n\r\n.imgUsage_EN_US {\r\n    background-position: -182px 0px !important;\r\n} " +
                               "\r\n\r\n.imgUsage_NO {\r\n  \tbackground-position: -222px 0px !important;\r\n}\r\n" +
                               "\r\n.imgWarning { \r\n\tbackground-position: -206px 0px !important;\r\n}" +
                               "\r\n \r\n.imgWebster {\r\n\tbackground-position: -238px 0px !important;\r\n} " +
                               "\r\n\r\n.imgNYT {\r\n\tbackground-position: -256px 0px !important;\r\n} " +
                               "\r\n\r\n.imgCP { \r\n\tbackground-position: -273px 0px !important;\r\n}\r\n" +
                               "\r\n.primaryDictionary {\r\n\tbackground: url(https://cdn.example/client/gfx/styleguard/spell-check.png) no-repeat;\r\n\tdisplay: block;\r\n    float: right;\r\n}\r\n" +
                               "\r\nhr {\r\n\twidth: 100%;\r\n\tmargin-top: 10px;\r\n\tmargin-bottom: 10px;\r\n}\r\n" +
                               "\r\n.imgDisplay{\r\n\twidth: 16px !important;\r\n    height: 16px !important;\r\n}\r\n" +
                               "\r\n.correct {\r\n\tbackground-color: #4CAF50;\r\n\tcolor: white !important;\r\n\tpadding: 10px 20px !important;\r\n\ttext-align: center !important;\r\n\ttext-decoration: none !important;" +
                               "\r\n\tfont-size: 16px !important;\r\n\tborder-radius: 5px !important;\r\n\twhite-space: nowrap;\r\n\toverflow: hidden;\r\n\ttext-overflow: ellipsis;\r\n\tdisplay: inline-block;\r\n\tmax-width: 94%;" +
                               "\r\n\tbox-sizing: border-box;\r\n\tborder-color: transparent;\r\n\tmargin-top: 15px;}\r\n" +
                               "\r\n.correct:hover {\r\n\tbackground-color: #4caf50cc;\r\n\tcursor: pointer;\r\n}\r\n" +
                               "\r\n.navigate {\r\n\tbackground-color: #E1E1E1;\r\n\tcolor: black !important;\r\n\tpadding: 3px 5px;\r\n\ttext-align: center !important;" +
                               "\r\n\tfont-size: 14px !important;\r\n\tborder-radius: 5px !important;\r\n\toverflow: hidden;\r\n\ttext-overflow: ellipsis;\r\n\tborder: 1px solid " +
                               "#919191;\r\n\tbox-sizing: border-box;\r\n\tmargin-top: 15px;\r\n\tmargin: 10px;\r\n\twidth: 70px;\r\n}\r\n</style><head>" +
                               "<body>" + cardData + "</body>";
            return htmlStart;
        }

        /// <summary>
        /// Only hides the two labels, and reads nothing from the document.
        /// </summary>
        public void LoadStats(MSWord.Document document)
        {
            this.lblTotalMatches.Visible = false;
            this.lblChars.Visible = false;
        }

        private void DescriptionPanel_SizeChanged(object sender, EventArgs e)
        {
            // Keeps the browser covering the whole control. It was placed at (0, 0) by
            // InitializeComponent.
            webBrowser.Width = this.Width;
            webBrowser.Height = this.Height;
        }

        private void DescriptionPanel_Load(object sender, EventArgs e)
        {
            try
            {
                // Stacks the labels at the bottom of the control. With a height of 682 and 17px
                // labels, lblTotalMatches sits at 655 and lblChars at 655 - 17 - 5 = 633.
                this.lblTotalMatches.Top = this.Height - this.lblTotalMatches.Height - 10;
                this.lblChars.Top = this.lblTotalMatches.Top - this.lblChars.Height - 5;

                // Shows a placeholder welcome page until LoadHtmlText assigns a card.
                webBrowser.DocumentText = "<html><body><h1>Welcome to StyleGuard Pro!</h1></body></html>";
                this.lblTotalMatches.Visible = false;
                this.lblChars.Visible = false;
            }
            catch (Exception ex)
            {
                // Failures here are written to the console rather than to logger.
                Console.WriteLine("Failed to load document object. " + ex.Message);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // components stays null because InitializeComponent never assigns it, so this branch
            // only runs if other code fills it.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Scroll bars are disabled on the browser, so cards taller than the control cannot be
        /// scrolled. The labels are added before the browser, which places them above it in
        /// z-order.
        /// </summary>
        private void InitializeComponent()
        {
            this.webBrowser = new System.Windows.Forms.WebBrowser();
            this.lblTotalMatches = new System.Windows.Forms.Label();
            this.lblChars = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // webBrowser
            // 
            this.webBrowser.Location = new System.Drawing.Point(0, 0);
            this.webBrowser.MinimumSize = new System.Drawing.Size(18, 21);
            this.webBrowser.Name = "webBrowser";
            this.webBrowser.ScrollBarsEnabled = false;
            this.webBrowser.Size = new System.Drawing.Size(350, 682);
            this.webBrowser.TabIndex = 0;
            // 
            // lblTotalMatches
            // 
            this.lblTotalMatches.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.lblTotalMatches.AutoSize = true;
            this.lblTotalMatches.Location = new System.Drawing.Point(26, 626);
            this.lblTotalMatches.Name = "lblTotalMatches";
            this.lblTotalMatches.Size = new System.Drawing.Size(43, 17);
            this.lblTotalMatches.TabIndex = 2;
            this.lblTotalMatches.Text = "label2";
            this.lblTotalMatches.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            // 
            // lblChars
            // 
            this.lblChars.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.lblChars.AutoSize = true;
            this.lblChars.Location = new System.Drawing.Point(26, 567);
            this.lblChars.Name = "lblChars";
            this.lblChars.Size = new System.Drawing.Size(43, 17);
            this.lblChars.TabIndex = 3;
            this.lblChars.Text = "label1";
            this.lblChars.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            // 
            // DescriptionPanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lblChars);
            this.Controls.Add(this.lblTotalMatches);
            this.Controls.Add(this.webBrowser);
            this.Font = new System.Drawing.Font("Segoe UI", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Name = "DescriptionPanel";
            this.Size = new System.Drawing.Size(350, 682);
            this.Load += new System.EventHandler(this.DescriptionPanel_Load);
            this.SizeChanged += new System.EventHandler(this.DescriptionPanel_SizeChanged);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
