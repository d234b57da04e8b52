/*
 * Reads credentials through api/credential and checks file fields, caching, platform users and a
 * restart from the encrypted cache file.
 */
using System.Net;
using Xunit;

namespace DelineaCredentialCache.Tests;

public class CredentialTests : ServiceTest
{
    [Fact]
    public async Task ReadsTheFieldsOfASecretWithItsFileContent()
    {
        string jwt = await Jwt(SecretServerUrl, "alice", "alice-pass");

        var fields = await Fields(2, jwt);
        Assert.Equal("web01", fields.GetProperty("host").GetString());
        // private-key is a file field, so its content comes from the separate fields request.
        Assert.Equal("-----BEGIN KEY-----\nweb01-key\n-----END KEY-----\n", fields.GetProperty("private-key").GetString());

        Assert.Equal(HttpStatusCode.NotFound, (await Send(HttpMethod.Get, "/api/credential/99", jwt)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(HttpMethod.Get, "/api/credential/2", null)).StatusCode);
    }

    [Fact]
    public async Task ASecondReadIsAnsweredFromTheCache()
    {
        string jwt = await Jwt(SecretServerUrl, "alice", "alice-pass");
        await Fields(1, jwt);
        // The server now holds a new password, but the read below still returns the cached one.
        ChangeData("db-secret-1", "db-secret-changed");

        Assert.Equal("db-secret-1", (await Fields(1, jwt)).GetProperty("password").GetString());
    }

    [Fact]
    public async Task APlatformUserReadsTheSecretFromTheVault()
    {
        string jwt = await Jwt(PlatformUrl, "bob", "bob-pass");

        Assert.Equal("mail-secret-3", (await Fields(3, jwt)).GetProperty("password").GetString());
    }

    [Fact]
    public async Task TheCacheSurvivesARestartEncrypted()
    {
        string jwt = await Jwt(SecretServerUrl, "alice", "alice-pass");
        await Fields(1, jwt);
        Service.Dispose();
        // With the test server gone, the restarted service can only answer from the restored file.
        Stub.Dispose();

        string cacheFile = File.ReadAllText(Path.Combine(ContentRoot, "keys", "secret-cache.dat"));
        // The plain secret value must not appear in the file.
        Assert.DoesNotContain("db-secret-1", cacheFile);

        Service = StartService();
        Client = Service.CreateClient();
        Assert.Equal("db-secret-1", (await Fields(1, jwt)).GetProperty("password").GetString());
    }
}
