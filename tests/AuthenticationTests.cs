/*
 * Checks the service's sign-in and token rules over HTTP. It covers which users and passwords get
 * a token, how the token must be sent, how each authenticated call swaps it for a new one, and how
 * expiry and renewal behave. Each test signs in its own user through the class fixture, which
 * keeps one database for the whole class. Usernames therefore differ between tests, and rows one
 * test adds stay visible to the others.
 */
using System;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class AuthenticationTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture service;

        public AuthenticationTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void ValidateUserGivesATokenToAKnownUserOnly()
        {
            var token = service.SignIn("ann");
            // The row has Deleted = 1 and no password, so the second assertion checks that a
            // deleted user gets the same refusal as an unknown name.
            service.Sql("INSERT INTO User (Username, Email, Deleted) VALUES ('gone', 'gone@example.com', 1)");

            Assert.Equal("Invalid username or password", (string)service.Get("ValidateUser?username=nobody", null)["ErrorMessage"]);
            Assert.Equal("Invalid username or password", (string)service.Get("ValidateUser?username=gone", null)["ErrorMessage"]);
            // ann exists with password 'x', so the wrong password 'y' gives the same message as an
            // unknown name, and the cases can't be told apart from the reply.
            Assert.Equal("Invalid username or password", (string)service.Get("ValidateUser?username=ann&hashedPassword=y", null)["ErrorMessage"]);
            // The token from SignIn goes in the AuthenticationToken header, and Data must equal
            // ann's Id read straight from the database.
            var reply = service.Get("GetUserId", token);
            Assert.True((bool)reply["Succeeded"]);
            // Sql hands back the SQLite integer as a boxed long, so Data is cast to long for the
            // two values to compare equal.
            Assert.Equal(service.Sql("SELECT Id FROM User WHERE Username = 'ann'"), (long)reply["Data"]);
        }

        [Fact]
        public void ValidateUserByEmailAddressGivesATokenWithItsExpiry()
        {
            service.SignIn("bea");

            var reply = service.Get("ValidateUserByEmailAddress?email=bea@example.com&hashedPassword=x", null);
            Assert.True((bool)reply["Data"]);
            // The 0.2-day window around 28 days from now pins the token lifetime at 28 days.
            Assert.InRange((DateTime)reply["TokenExpiration"], DateTime.Now.AddDays(27.9), DateTime.Now.AddDays(28.1));
            // An unknown address and a wrong password both give Data false rather than an error
            // message.
            Assert.False((bool)service.Get("ValidateUserByEmailAddress?email=nobody@example.com", null)["Data"]);
            Assert.False((bool)service.Get("ValidateUserByEmailAddress?email=bea@example.com&hashedPassword=y", null)["Data"]);
        }

        [Fact]
        public void EachCallHandsBackANewTokenAndTheOldOneStopsWorking()
        {
            var token = service.SignIn("cat");

            var reply = service.Get("GetUserInfo", token);
            Assert.Equal("cat Tester", (string)reply["Data"]["FullName"]);
            // IsAdmin is true because SignIn gives every user role 1, which it creates as
            // Administrator.
            Assert.True((bool)reply["Data"]["IsAdmin"]);
            // The reply carries a new token, and the next assertion shows the one just sent is
            // then gone, so callers must always use the latest token.
            Assert.NotEqual(token, (Guid)reply["Token"]);
            Assert.Equal("Token does not exist", (string)service.Get("GetUserInfo", token)["ErrorMessage"]);
            Assert.True((bool)service.Get("GetUserInfo", (Guid)reply["Token"])["Succeeded"]);
        }

        [Fact]
        public void MissingQueryStringAndExpiredTokensAreRefused()
        {
            var token = service.SignIn("dan");

            Assert.Equal("Not logged in", (string)service.Get("GetUserId", null)["ErrorMessage"]);
            // Outside debug mode, a token given only in the query string counts as no token at
            // all.
            Assert.Equal("Not logged in", (string)service.Get("GetUserId?AuthenticationToken=" + token, null)["ErrorMessage"]);
            // Moving ExpiresTimestamp one minute into the past makes the token expired rather than
            // unknown, which gives a different message from the missing-token case.
            service.Sql("UPDATE MobileToken SET ExpiresTimestamp = @p0 WHERE Token = @p1", DateTime.Now.AddMinutes(-1), token.ToString());
            Assert.Equal("Token has expired", (string)service.Get("GetUserId", token)["ErrorMessage"]);
        }

        [Fact]
        public void RenewAuthenticationTokenMovesTheExpiryOn()
        {
            var token = service.SignIn("eve");
            var userId = service.Sql("SELECT Id FROM User WHERE Username = 'eve'");
            // The expiry is pulled back to one day ahead, so a renewal out to about 28 days is
            // visible.
            service.Sql("UPDATE MobileToken SET ExpiresTimestamp = @p0 WHERE Token = @p1", DateTime.Now.AddDays(1), token.ToString());

            var reply = service.Post("RenewAuthenticationToken", token, new { userId = userId.ToString() });
            // Unlike other calls, renewal keeps the same token and only moves its expiry.
            Assert.Equal(token, (Guid)reply["Token"]);
            Assert.InRange((DateTime)reply["TokenExpiration"], DateTime.Now.AddDays(27.9), DateTime.Now.AddDays(28.1));
            service.SignIn("fay");
            // fay's id doesn't own eve's token, so renewing with another user's id fails.
            Assert.False((bool)service.Post("RenewAuthenticationToken", token, new { userId = service.Sql("SELECT Id FROM User WHERE Username = 'fay'").ToString() })["Succeeded"]);
        }
    }
}
