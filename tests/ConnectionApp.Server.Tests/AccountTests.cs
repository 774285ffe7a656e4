/*
 * Drives the account endpoints over HTTP through the shared ServerFixture: registration, login
 * with its accessToken cookie, lockout after failed logins, the authenticate and validate calls,
 * and the rules that make registration fail. Each test registers a fresh name from
 * ServerFixture.NewName, so tests that share the server never collide on a user.
 */
using System.Net;
using System.Net.Http.Json;

namespace ConnectionApp.Server.Tests;

/// <summary>
/// All classes in the "Server" collection share one ServerFixture instance, so the server and its
/// database are started once for them.
/// </summary>
[Collection("Server")]
public class AccountTests(ServerFixture server)
{
    /// <summary>
    /// Builds the body that register expects, with confirm_password equal to password and the
    /// e-mail built from the user name, so a unique name also gives a unique e-mail.
    /// </summary>
    private static object Registration(string username, string password) =>
        new { username, email = $"{username}@example.com", password, confirm_password = password };

    [Fact]
    public async Task HomePageAnswers()
    {
        var html = await server.CreateClient(signedIn: false).GetStringAsync("/");

        Assert.Contains("ConnectionApp.Server", html);
    }

    [Fact]
    public async Task RegisterThenLoginSetsTheAccessTokenAndWrongPasswordsLockTheAccount()
    {
        // This client starts without being signed in, so only the login below can give it the
        // cookie.
        var client = server.CreateClient(signedIn: false);
        var username = ServerFixture.NewName();

        var register = await client.PostAsJsonAsync("/api/account/register", Registration(username, "Secret1!"));
        var login = await client.PostAsJsonAsync("/api/account/login", new { username, password = "Secret1!" });
        var wrongPassword = await client.PostAsJsonAsync("/api/account/login", new { username, password = "Wrong1!" });
        // One wrong password above plus four here makes five failures in a row, after which even
        // the right password gets 401.
        for (int i = 0; i < 4; i++)
        {
            await client.PostAsJsonAsync("/api/account/login", new { username, password = "Wrong1!" });
        }
        var lockedOut = await client.PostAsJsonAsync("/api/account/login", new { username, password = "Secret1!" });

        Assert.Equal(HttpStatusCode.OK, register.StatusCode);
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        // Single makes the test fail if login sets no accessToken cookie or more than one.
        var cookie = login.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith("accessToken="));
        Assert.Contains("secure; samesite=strict; httponly", cookie);
        // The login response body has to contain the user name.
        Assert.Contains(username, await login.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, wrongPassword.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, lockedOut.StatusCode);
    }

    [Fact]
    public async Task AuthenticateAndValidateNeedTheCookie()
    {
        var client = server.CreateClient(signedIn: false);
        var username = ServerFixture.NewName();
        await client.PostAsJsonAsync("/api/account/register", Registration(username, "Secret1!"));
        await client.PostAsJsonAsync("/api/account/login", new { username, password = "Secret1!" });

        // Neither call sends a body, so they pass only if the cookie set at login goes back with
        // the same client.
        var authenticate = await client.PostAsync("/api/account/authenticate", null);
        var validate = await client.PostAsync("/api/account/validate", null);
        // A separate client that has never logged in and so has no cookie.
        var anonymous = server.CreateClient(signedIn: false);

        Assert.Equal(HttpStatusCode.OK, authenticate.StatusCode);
        Assert.Contains(username, await authenticate.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, validate.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsync("/api/account/authenticate", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsync("/api/account/validate", null)).StatusCode);
    }

    [Fact]
    public async Task RegisterRefusesWhatTheRulesForbid()
    {
        var client = server.CreateClient(signedIn: false);
        var taken = ServerFixture.NewName();
        await client.PostAsJsonAsync("/api/account/register", Registration(taken, "Secret1!"));

        var weakPassword = await client.PostAsJsonAsync("/api/account/register", Registration(ServerFixture.NewName(), "weak"));
        // The space and "!" make this name fail the user name rules, while its password is valid.
        var badUsername = await client.PostAsJsonAsync("/api/account/register", Registration("bad name!", "Secret1!"));
        // A second registration with a name already taken gets 400.
        var takenUsername = await client.PostAsJsonAsync("/api/account/register", Registration(taken, "Secret1!"));

        Assert.Equal(HttpStatusCode.BadRequest, weakPassword.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, badUsername.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, takenUsername.StatusCode);
    }
}
