/*
 * Checks that a cached secret takes the server's new value both when a change is reported to
 * api/secretchanged and when CacheRefreshBackgroundService runs a pass.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace DelineaCredentialCache.Tests;

public class SecretRefreshTests : ServiceTest
{
    [Fact]
    public async Task AReportedChangeRefreshesTheCachedSecret()
    {
        string jwt = await Jwt(SecretServerUrl, "alice", "alice-pass");
        await Fields(1, jwt);
        ChangeData("db-secret-1", "db-secret-changed");

        var queued = await Send(HttpMethod.Post, "/api/secretchanged", jwt, new { secretId = "1" });
        Assert.Equal(HttpStatusCode.Accepted, queued.StatusCode);
        Assert.Contains("Secret refresh queued", await queued.Content.ReadAsStringAsync());
        // The next read already returns the new value, not the stale cached one.
        Assert.Equal("db-secret-changed", (await Fields(1, jwt)).GetProperty("password").GetString());

        // Secret 3 was never read by this test's service, so it is not cached, and the answer is
        // still 202.
        var notCached = await Send(HttpMethod.Post, "/api/secretchanged", jwt, new { secretId = "3" });
        Assert.Equal(HttpStatusCode.Accepted, notCached.StatusCode);
        Assert.Contains("Secret not cached", await notCached.Content.ReadAsStringAsync());

        // An empty id is a bad request, and a request without a JWT is refused with 401 below.
        var empty = await Send(HttpMethod.Post, "/api/secretchanged", jwt, new { secretId = "" });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Contains("Invalid secretId", await empty.Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(HttpMethod.Post, "/api/secretchanged", null, new { secretId = "1" })).StatusCode);
    }

    [Fact]
    public async Task TheBackgroundServiceRefreshesTheCachedSecrets()
    {
        string jwt = await Jwt(SecretServerUrl, "alice", "alice-pass");
        await Fields(1, jwt);
        ChangeData("db-secret-1", "db-secret-changed");

        // The one Program registered ran its first pass at start, before the change.
        Assert.Contains(Service.Services.GetServices<IHostedService>(), service => service is CacheRefreshBackgroundService);
        // This second instance is created after the change, so its own first pass sees the new
        // data.
        var refresher = ActivatorUtilities.CreateInstance<CacheRefreshBackgroundService>(Service.Services);
        await refresher.StartAsync(CancellationToken.None);
        // Polls at most 50 times, 100 ms apart, which gives the refresh about five seconds to
        // land.
        for (int i = 0; i < 50 && (await Fields(1, jwt)).GetProperty("password").GetString() != "db-secret-changed"; i++)
        {
            await Task.Delay(100);
        }
        // Stopped so the extra instance does not keep running past the test.
        await refresher.StopAsync(CancellationToken.None);

        Assert.Equal("db-secret-changed", (await Fields(1, jwt)).GetProperty("password").GetString());
    }
}
