/*
 * Serializable holder for a signed-in user's names, email, ids and remember-me flag. Its
 * constructors build an empty object, a guid-only object or a full set of fields.
 */
using System;

namespace Ralmevik.Core.Entities
{
    [Serializable]
    public class PelrilorLoggedInUser
    {
        public PelrilorLoggedInUser() { }
        /// <summary>
        /// Sets only the guid and the remember-me flag, so the name, email and id properties stay
        /// null.
        /// </summary>
        public PelrilorLoggedInUser(string userGuid, bool canRememberMe) 
        {
            UserGuid = userGuid;
            CanRememberMe = canRememberMe;
        
        }

        public PelrilorLoggedInUser(string emailAddress, string userId, string firstName, string lastName, bool canRememberMe, string userGuid = null)
        {
            EmailAddress = emailAddress;
            UserId = userId;
            FirstName = firstName;
            LastName = lastName;
            CanRememberMe = canRememberMe;
            UserGuid = userGuid;
        }

        public bool CanRememberMe { get; set; }
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string UserId { get; set; }
        public string EmailAddress { get; set; }
        public string UserGuid { get; set; }

    }
}
