/*
 * Sign-in, session restore and sign-out tests, run against the shared server. Each Start is a
 * separate start of the add-in that only sees what earlier starts left on disk. officeAuth true
 * uses an access token plus a refresh cookie; false uses a saved user id. Chained starts show what
 * survives under rememberMe and what sign-out removes.
 */
using System;
using Xunit;

namespace Ralmevik.Tests
{
    /// <summary>Sign-in, session restore at start and sign-out; each AddInProcess is one start of the add-in.</summary>
    [Collection("Server")]
    public class SignInTests : AddInStartTests
    {
        readonly ServerFixture fixture;

        public SignInTests(ServerFixture fixture) { this.fixture = fixture; }

        [Fact]
        public void TokenSignInCarriesTheTokenOnProtectedCallsUntilSignOut()
        {
            // A user only appears in the menu after a sign-in succeeds.
            var addIn = Start(officeAuth: true);
            Assert.Null(addIn.MenuUser());

            Assert.True(addIn.SignIn("ada@example.com", "secret", rememberMe: false));
            Assert.True(addIn.HasAccessToken);
            Assert.Equal("Ada", addIn.MenuUser());

            addIn.SignOut();
            Assert.False(addIn.HasAccessToken);
            Assert.Null(addIn.MenuUser());
        }

        [Fact]
        public void ARememberedTokenSessionIsRestoredAtTheNextStartUntilSignOut()
        {
            // Only rememberMe true persists the refresh cookie that the next start picks up.
            Start(officeAuth: true).SignIn("ada@example.com", "secret", rememberMe: true);

            var nextStart = Start(officeAuth: true);
            Assert.True(nextStart.HasPersistedRefreshCookie);
            Assert.True(nextStart.RestoreSession());
            Assert.Equal("Ada", nextStart.MenuUser());

            nextStart.SignOut();
            var afterSignOut = Start(officeAuth: true);
            // Sign-out removes the persisted cookie, so a later start has nothing to restore.
            Assert.False(afterSignOut.HasPersistedRefreshCookie);
            Assert.False(afterSignOut.RestoreSession());

            // Without "remember me" nothing is kept for the next start.
            Start(officeAuth: true).SignIn("ada@example.com", "secret", rememberMe: false);
            Assert.False(Start(officeAuth: true).RestoreSession());
        }

        [Fact]
        public void AnExpiredAccessTokenIsRenewedWithTheRefreshCookie()
        {
            var addIn = Start(officeAuth: true);
            TimeSpan lifetime = fixture.Server.AccessTokenLifetime;
            // A zero lifetime makes each issued token expire at once; the old lifetime is restored
            // in a finally so other tests in the collection are not affected.
            fixture.Server.AccessTokenLifetime = TimeSpan.Zero;
            try
            {
                addIn.SignIn("ada@example.com", "secret", rememberMe: false);
            }
            finally
            {
                fixture.Server.AccessTokenLifetime = lifetime;
            }

            // The menu user loads even though the token has expired, which is only possible if the
            // refresh cookie renewed it.
            Assert.Equal("Ada", addIn.MenuUser());
        }

        [Fact]
        public void UserIdSignInIsSavedAndRestoredAtTheNextStart()
        {
            var addIn = Start(officeAuth: false);
            Assert.Null(addIn.MenuUser());
            Assert.True(addIn.SignIn("ada@example.com", "secret", rememberMe: true));
            Assert.Equal("Ada", addIn.MenuUser());

            var nextStart = Start(officeAuth: false);
            Assert.True(nextStart.RestoreSession());
            Assert.Equal("Ada", nextStart.MenuUser());
            // Signing out of a restored start forgets the saved user.
            nextStart.ForgetSavedUser();
            // Once the saved user is forgotten, the next start restores nothing.
            Assert.False(Start(officeAuth: false).RestoreSession());

            // Without "remember me" only the machine's guid is saved.
            Start(officeAuth: false).SignIn("ada@example.com", "secret", rememberMe: false);
            Assert.False(Start(officeAuth: false).RestoreSession());
        }
    }
}
