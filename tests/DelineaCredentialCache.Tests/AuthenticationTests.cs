/*
 * Checks api/token sign-in against the test secret server, both directly and through its platform
 * front, including the rejection of wrong or empty passwords.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace DelineaCredentialCache.Tests;

public class AuthenticationTests : ServiceTest
{
    [Fact]
    public async Task SecretServerSignInReturnsTheSameJwtForTheSamePassword()
    {
        var first = await SignIn(SecretServerUrl, "alice", "alice-pass");
        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        var token = await first.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(token.GetProperty("expiryDateTime").GetDateTime() > DateTime.UtcNow);

        // Signing in again with the same password must return the identical JWT string.
        string second = await Jwt(SecretServerUrl.TrimEnd('/'), "alice", "alice-pass");
        Assert.Equal(token.GetProperty("jwtToken").GetString(), second);

        Assert.Equal(HttpStatusCode.Unauthorized, (await SignIn(SecretServerUrl, "alice", "wrong")).StatusCode);
        var empty = await SignIn(SecretServerUrl, "alice", "");
        // An empty password is rejected as a bad request body, not as wrong credentials.
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Contains("Invalid Request Body", await empty.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task PlatformSignInLastsAsLongAsThePlatformToken()
    {
        var response = await SignIn(PlatformUrl, "bob", "bob-pass");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        string jwt = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("jwtToken").GetString()!;

        // The stand-in's platform tokens live 3600 s, its secret server tokens 1200 s.
        var expiry = new JwtSecurityTokenHandler().ReadJwtToken(jwt).ValidTo;
        // ValidTo must fall in the 100 s just below a 3600 s lifetime, which matches the platform
        // token.
        Assert.InRange(expiry, DateTime.UtcNow.AddSeconds(3500), DateTime.UtcNow.AddSeconds(3600));

        // The same credentials return the same JWT for a platform user too.
        Assert.Equal(jwt, await Jwt(PlatformUrl, "bob", "bob-pass"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await SignIn(PlatformUrl, "bob", "wrong")).StatusCode);

        // After a password change the new one signs in and the old one no longer does.
        ChangeData("bob-pass", "bob-new");
        // ChangeData edits the data file, which the test server rereads on each request, so the
        // new password applies at once.
        Assert.Equal(HttpStatusCode.OK, (await SignIn(PlatformUrl, "bob", "bob-new")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await SignIn(PlatformUrl, "bob", "bob-pass")).StatusCode);
    }
}
