/*
 * Gathers the string constants the core shares: keys and a format string for packing menu data
 * into one tag string, relative REST and web paths with their host and scheme, and the HTML pieces
 * (style sheet and meta tags) used to build a description page. The format strings carry numbered
 * placeholders for string.Format, so callers must pass arguments in placeholder order. Because
 * these are const, their values are compiled into every assembly that references them, so changing
 * one means rebuilding those assemblies.
 */
namespace Ralmevik.Core
{
    /// <summary>
    /// Holds only const members, which C# reaches through the type name; an instance of the class
    /// gives no access to them.
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// Every key here except the two IS_ flags also appears spelled out literally in
        /// MENU_TAG_FORMAT; the format does not refer to these constants, so renaming a key here
        /// leaves the format unchanged and the two no longer agree.
        /// </summary>
        public const string MENU_ID = "menuId";
        public const string MENU_TITLE = "menuTitle";
        public const string PROFILE_ID = "profileId";
        public const string SERVICE_NAME = "serviceName";
        public const string SERVICE_ID = "serviceId";
        public const string HREF_LINK = "hrefLink";
        public const string IS_PROOFING_MENU = "isProofingMenu";
        public const string IS_HYPHENATION_MENU = "isHyphenationMenu";
        public const string PROFILE_LANG_CODE = "profileLangCode";
        public const string MAX_CHARS = "maxChars";
        public const string VIOLATION_CODE = "violationCode";
        /// <summary>
        /// Takes nine arguments in this order: menu id, title, profile id, service name, link,
        /// language code, service id, max chars, violation code, so service id comes seventh even
        /// though SERVICE_ID is declared earlier. For example, formatting "3", "Fix", "p1", "svc",
        /// "x", "en", "9", "40", "V1" yields
        /// "menuId=3;menuTitle=Fix;profileId=p1;serviceName=svc;hrefLink=x;profileLangCode=en;serviceId=9;maxChars=40;violationCode=V1".
        /// Values go in unescaped, so a value containing ';' or '=' blurs the pair boundaries.
        /// </summary>
        public const string MENU_TAG_FORMAT = "menuId={0};menuTitle={1};profileId={2};serviceName={3};hrefLink={4};profileLangCode={5};serviceId={6};maxChars={7};violationCode={8}";
        public const string LOGIN_TITLE = "Conection";
        /// <summary>
        /// Both auto-config paths begin with '/' and are relative to a server base; string.Format
        /// inserts the email and passcode exactly as given, so any URL encoding, such as for a '+'
        /// in an address, must happen before formatting.
        /// </summary>
        public const string AUTO_CONFIG_PASSCODE_URL = "/rest/passcode?&email={0}";
        public const string AUTO_CONFIG_VERIFY_PASSCODE_URL = "/rest/verify?email={0}&passcode={1}";
        /// <summary>
        /// Host name only; the scheme comes from RALMEVIK_WEB_CLIENT_BASE_URL_PROTOCOL.
        /// </summary>
        public const string DEFAULT_CSUM_SERVER_URL = "saas.ralmevik.example";
        /// <summary>
        /// Scheme name only, without "://", so whoever joins it to the host must add that
        /// separator.
        /// </summary>
        public const string RALMEVIK_WEB_CLIENT_BASE_URL_PROTOCOL = "https";
        /// <summary>
        /// Path segment for the web client; LANGUAGE_URL starts with the same segment written out
        /// separately.
        /// </summary>
        public const string RALMEVIK_WEB_CLIENT_APP_NAME = "tansaclient";
        public const string STYLEGUARD_CONTEXTMENUITEM_TAG = "styleguardeMenuItem";
        public const string AUTOSCAN_TOGGLE_BUTTON_CONTROL_ID = "autoScanButton";
        public const string DESCRIPTION_PANE_TOGGLE_BUTTON_CONTROL_ID = "descriptionButton";
        public const string SIGN_IN_BUTTON_CONTROL_ID = "signInButton";
        /// <summary>
        /// Relative path segments without a leading slash, unlike the auto-config paths, so a base
        /// joined with them needs its own trailing '/'; HELP_URL, by contrast, is already an
        /// absolute address.
        /// </summary>
        public const string WORDS_URL = "entriesList";
        public const string DICTIONARIES_URL = "guides";
        public const string STATISTICS_URL = "dashboard";
        public const string LICENSE_URL = "license";
        public const string HELP_URL = "https://styleguard.example/support/";
        /// <summary>
        /// Relative path whose {0} fills the language segment of the path; the query asks for a
        /// JSON response.
        /// </summary>
        public const string LANGUAGE_URL = "tansaclient/api/language/{0}/Messages.properties?format=json";
        /// <summary>
        /// A complete style element with CRLF line breaks, for insertion into generated HTML. It
        /// loads a web font and two background images from remote hosts, so without network access
        /// text falls back to the generic sans-serif font and those images stay blank. The warning,
        /// unknown and other classes differ only in the background and border colours of a card;
        /// each img class shifts one shared sprite image by a fixed horizontal offset, so those
        /// offsets only fit that exact image.
        /// </summary>
        public const string DESC_STYLE = "<style>\r\n    @font-face {\r\n      font-family: 'Nimbus Sans';\r\n      src: url('https://fonts.example/NimbusSans/NimbusSans-Regular.woff') format('woff');\r\n      font-weight: normal;\r\n      font-style: normal;\r\n    }\r\n\r\n    body {\r\n      font-family: 'Nimbus Sans', sans-serif;\r\n      }\r\n\r\n    .top-bar {\r\n      height: auto;\r\n      padding: 0 10px 10px 15px;\r\n      z-index: 1000;\r\n      box-sizing: border-box;\r\n    }\r\n\r\n    /* Responsive Design */\r\n    @media (min-width: 300px) {\r\n      .left-icons {\r\n        width: auto;\r\n        /* ✅ Reverts to default layout when wider */\r\n      }\r\n\r\n      .right-text {\r\n        width: auto;\r\n        margin-top: 20px;\r\n        text-align: left;\r\n      }\r\n    }\r\n    \r\n    .left-icons {\r\n      display: flex;\r\n      flex-wrap: wrap;\r\n      width: 100%;\r\n    }\r\n\r\n    .left-icons span {\r\n      margin-top: 4px;\r\n      /* Space between icons */\r\n    }\r\n\r\n    /* Remove margin from the last icon to avoid extra spacing */\r\n    .left-icons i:last-child {\r\n      margin-right: 0;\r\n    }\r\n    \r\n    .icon {\r\n      width: 24px;\r\n      height: 24px;\r\n      cursor: pointer;\r\n    }\r\n\r\n    .more-icon {\r\n      margin-left: auto;\r\n    }\r\n\r\n    .icon:hover {\r\n      color: #007bff;\r\n    }\r\n    \r\n    .icon-label {\r\n      font-size: 14px;\r\n      margin-top: 4px;\r\n      color: #333;\r\n      text-align: center;\r\n    }\r\n\r\n    .content {\r\n    padding-top: 10px;\r\n    padding-left: 0;\r\n    }\r\n\r\n    .card {\r\n      display: flex;\r\n      flex-wrap: wrap;\r\n      /* Ensure child elements wrap to the next line */\r\n      background-color: white;\r\n      -webkit-box-shadow: 0 4px 8px 0 lightgray;\r\n      -moz-box-shadow: 0 4px 8px 0 lightgray;\r\n      box-shadow: 0 4px 8px 0 lightgray;\r\n      margin: 0 10px 0 15px;\r\n      padding: 15px;\r\n      border-radius: 10px;\r\n      word-wrap: break-word;\r\n      overflow-wrap: break-word;\r\n      white-space: normal;\r\n    }\r\n\r\n    .warning {\r\n      background-color: #d7e6f9;\r\n      border: 1px solid #ff0000;\r\n    }\r\n\r\n    .unknown {\r\n      background-color: #d7e6f9;\r\n      border: 1px solid orange;\r\n    }\r\n\r\n    .other {\r\n      background-color: #E8F5FF;\r\n      border: 1px solid transparent;\r\n    }\r\n\r\n    .title {\r\n      width: 100%;\r\n      /* Ensure the title spans the entire width */\r\n      display: flex;\r\n      flex-direction: row;\r\n    }\r\n\r\n    .find {\r\n      font-size: 18px;\r\n      flex-grow: 1;\r\n      /* Take up remaining space */\r\n    }\r\n\r\n    .info-text {\r\n      color: gray;\r\n      font-size: 16px;\r\n      margin-top: 25px;\r\n      width: 100%;\r\n    }\r\n\r\n    .spriteImages {\r\n      background: url(https://web.pelrilor.example/tansaclient/gfx/sourceIcons.png) no-repeat;\r\n      display: block;\r\n      float: right;\r\n    }\r\n\r\n    .img3rdPartyNoUrl {\r\n      background-position: 0px 0px !important;\r\n    }\r\n\r\n    .imgAdd {\r\n      background-position: -16px 0px !important;\r\n    }\r\n\r\n    .imgAdmin {\r\n      background-position: -32px 0px !important;\r\n    }\r\n\r\n    .imgAP {\r\n      background-position: -48px 0px !important;\r\n    }\r\n\r\n    .imgJustAdded {\r\n      background-position: -62px 0px !important;\r\n    }\r\n\r\n    .imgLocalStyle {\r\n      background-position: -78px 0px !important;\r\n    }\r\n\r\n    .imgnoSource {\r\n      background-position: -94px 0px !important;\r\n    }\r\n\r\n    .imgPlainLanguage_NO {\r\n      background-position: -110px 0px !important;\r\n    }\r\n\r\n    .imgPlainLanguageEN_US {\r\n      background-position: -128px 0px !important;\r\n    }\r\n\r\n    .imgSynonyms-EN-US {\r\n      background-position: -147px 0px !important;\r\n    }\r\n\r\n    .imgUnknown {\r\n      background-position: -164px 0px !important;\r\n    }\r\n\r\n    .imgUrl {\r\n      background-position: -174px 0px !important;\r\n    }\r\n\r\n    .imgUsage_EN_US {\r\n      background-position: -182px 0px !important;\r\n    }\r\n\r\n    .imgUsage_NO {\r\n      background-position: -222px 0px !important;\r\n    }\r\n\r\n    .imgWarning {\r\n      background-position: -206px 0px !important;\r\n    }\r\n\r\n    .imgNYT {\r\n      background-position: -256px 0px !important;\r\n    }\r\n\r\n    .imgCP {\r\n      background-position: -273px 0px !important;\r\n    }\r\n\r\n    .primaryDictionary {\r\n      background: url(https://web.pelrilor.example/tansaclient/gfx/styleguard/spell-check.png) no-repeat;\r\n      display: block;\r\n      float: right;\r\n    }\r\n\r\n    hr {\r\n      width: 100%;\r\n      margin-top: 10px;\r\n      margin-bottom: 10px;\r\n    }\r\n\r\n    .imgDisplay {\r\n      width: 16px !important;\r\n      height: 16px !important;\r\n    }\r\n\r\n    .correct {\r\n      width: auto;\r\n      max-width: 100%;\r\n      background-color: #4CAF50;\r\n      color: white !important;\r\n      padding: 10px 10px !important;\r\n      text-align: center !important;\r\n      text-decoration: none !important;\r\n      font-size: 16px !important;\r\n      border-radius: 5px !important;\r\n      white-space: nowrap;\r\n      overflow: hidden;\r\n      text-overflow: ellipsis;\r\n      display: inline-block;\r\n      box-sizing: border-box;\r\n      border-color: transparent;\r\n      margin-top: 15px;\r\n      margin-right: 5px;\r\n    }\r\n\r\n    .correct:hover {\r\n      background-color: #005A9E;\r\n      cursor: pointer;\r\n    }\r\n\r\n    .navigate {\r\n      background-color: #E1E1E1;\r\n      color: black !important;\r\n      padding: 3px 5px;\r\n      text-align: center !important;\r\n      font-size: 14px !important;\r\n      border-radius: 5px !important;\r\n      overflow: hidden;\r\n      text-overflow: ellipsis;\r\n      border: 1px solid #919191;\r\n      box-sizing: border-box;\r\n      margin-top: 15px;\r\n      margin: 10px;\r\n      width: 70px;\r\n    }\r\n\r\n   .bottom-bar {\r\n  position: fixed;\r\n  bottom: 0;\r\n  left: 0;\r\n  width: 100%;\r\n  background: #f4f4f4;\r\n  border-top: 1px solid #ccc;\r\n  padding: 10px 20px;\r\n  display: flex;\r\n  font-size: 22px;\r\n  z-index: 1000;\r\n}\r\n    \r\n    .overlap-icon {\r\n      position: relative;\r\n      display: inline-block;\r\n      width: 25px;\r\n      height: 25px;\r\n      margin-right: 10px;\r\n      cursor: pointer;\r\n    }\r\n    \r\n    .base-icon,\r\n    .overlay-icon {\r\n      position: absolute;\r\n      top: 0;\r\n      left: 0;\r\n      font-size: 25px;\r\n      color: #333;\r\n      transition: color 0.3s ease-in-out;\r\n    }\r\n    \r\n    .overlay-icon {\r\n      top: 1px;\r\n      left: 3.5px;\r\n    }\r\n    \r\n    .overlap-icon:hover .base-icon,\r\n    .overlap-icon:hover .overlay-icon {\r\n      color: #007bff;\r\n    }\r\n\r\n    .fa-stack:hover i {\r\n      color: #007bff !important;\r\n    }\r\n    \r\n    .fa-stack.icon:hover i {\r\n      color: #007bff !important;\r\n    }\r\n    \r\n    .fa-stack.icon i {\r\n      transition: color 0.3s ease-in-out;\r\n    }\r\n\r\n    .fa-stack {\r\n      font-size: 20px;\r\n      width: 1em;\r\n      line-height: 1.25em;\r\n    }\r\n    \r\n    .sourceIconPosition {\r\n      font-size: 18px;\r\n      display: block;\r\n      float: right;\r\n      color: #888;\r\n      cursor: default;\r\n    }\r\n\r\n    #morePopup button {\r\n    font-family: Segoe UI, sans-serif;\r\n    font-size: 13px;\r\n    padding: 6px 12px;\r\n    border: 0;\r\n    background-color: #fff;\r\n    color: #333;\r\n    text-align: left;\r\n    cursor: pointer;\r\n    width:100%;\r\n    transition: background-color 0.2s ease;\r\n  }\r\n\r\n  #morePopup button:hover {\r\n    background-color: #f3f3f3;\r\n  }\r\n\r\n  #morePopup button:active {\r\n    background-color: #e0e0e0;\r\n  }\r\n\r\n  #morePopup hr {\r\n    margin: 4px 0;\r\n    border: none;\r\n    border-top: 1px solid #eee;\r\n  }\r\n\r\n    .navigation {\r\n      margin-right: 14px;\r\n    }\r\n  </style>";
        /// <summary>
        /// Asks Internet Explorer-based renderers to use IE11 document mode; it takes effect only
        /// when placed early in the head.
        /// </summary>
        public const string DESC_IE_META = "<meta http-equiv=\"X-UA-Compatible\" content=\"IE=11\" />";
        public const string DESC_META_CHARSET = "<meta charset=\"UTF-8\">";
        /// <summary>
        /// Loads the Font Awesome stylesheet from a public CDN; the fa-stack rules in DESC_STYLE
        /// style icons from that library.
        /// </summary>
        public const string DESC_META_FONT_AWESOME = "<link rel=\"stylesheet\" href=\"https://cdnjs.cloudflare.com/ajax/libs/font-awesome/4.7.0/css/font-awesome.min.css\">";
        /// <summary>
        /// Two lines joined by CRLF with a single {0} placeholder for string.Format; any literal
        /// brace added to this text would need doubling.
        /// </summary>
        public const string STYLEGUARD_RIGHTS_AND_TRADEMARKS = "© {0} Pelrilor AS – All Rights Reserved.\r\nThe StyleGuard® name and logo are registered trademarks of Pelrilor AS.";
        public const string BOOKMARK_CONSTANT = "SG257c66_7c19_45ab";
    }
}
