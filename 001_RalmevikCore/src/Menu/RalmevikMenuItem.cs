/*
 * Holds the data for one menu entry, built by one of three constructors: a full item with profile,
 * service and link details, a separator that carries only its position, or a connection-menu
 * entry. Every property stays settable after construction, and any property a constructor does not
 * take keeps its default.
 */
using System;

namespace Ralmevik.Core.Menu
{
    public class RalmevikMenuItem
    {
        // Constructor for the menuitem
        public RalmevikMenuItem(int index, string menuId, string menuTitle, string profileId, string serviceName, string hrefLink, string menuTag, string profileName, string profileLangCode = null)
        {
            this.Index = index;
            this.Id = menuId;
            this.Title= menuTitle;
            this.ProfileId = profileId;
            this.ServiceName = serviceName;
            this.URL = hrefLink;
            this.Tag = menuTag;
            this.ProfileName = profileName;
            // profileLangCode is the only optional parameter, so callers that omit it leave
            // ProfileLangCode null.
            this.ProfileLangCode = profileLangCode;
        }

        // Constructor for a separator
        public RalmevikMenuItem(int index, Boolean isSeparator) 
        {
            this.Index = index;
            // Only Index and IsSeparator are set here, so Id, Title and the other strings stay
            // null.
            IsSeparator = isSeparator;
        }

        // Constructor for the connectionmenu
        public RalmevikMenuItem(bool isConnectionMenu, string menuId, string menuTitle, string menuTag)
        {
            // This constructor does not set Index, so it stays 0.
            this.IsConnectionMenu = isConnectionMenu;
            this.Id = menuId;
            this.Title = menuTitle;
            this.Tag = menuTag;
        }

        // Public properties
        public string Id { get; set; }
        public string Title { get; set; }
        public string ProfileId { get; set; }
        public string ServiceName { get; set; }
        public string URL { get; set; }
        public bool IsSeparator { get; set; }
        public string Tag { get; set; }
        public int Index { get; set; }
        public bool IsConnectionMenu { get; set; } = false;
        public string ProfileName { get; set; }
        public string ProfileLangCode { get; set; }
    }
}
