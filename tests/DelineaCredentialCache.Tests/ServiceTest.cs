/*
 * Gives every test a fresh pair of hosts. The test secret server listens on a real loopback port
 * and reads a private copy of data.json, and the credential service gets its own temporary content
 * root. The helpers sign in through api/token, send requests with an optional bearer JWT, read a
 * secret's fields and edit the data file in place. Dispose stops both hosts.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

// Program's static members (IsLogEnabled, SignedInUsers, the JWT key, LogManager's folder) are shared by
// every service a test starts.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DelineaCredentialCache.Tests;

/// <summary>
/// Starts, for each test, the stand-in secret server on a free port of 127.0.0.1 over a copy of its
/// data file, and the service as Program joins it, with a temporary content root for its keys.
/// </summary>
public abstract class ServiceTest : IDisposable
{
    // LogManager reads its folder once per process.
    protected static readonly string LogFolder = Directory.CreateTempSubdirectory().FullName;
    protected readonly string ContentRoot = Directory.CreateTempSubdirectory().FullName;
    protected readonly string DataFile;
    /// <summary>
    /// global::Program is the test server's top-level program, while plain Program here resolves to
    /// the service's class.
    /// </summary>
    protected readonly WebApplicationFactory<global::Program> Stub;
    protected readonly string PlatformUrl;
    protected WebApplicationFactory<Program> Service;
    protected HttpClient Client;

    protected string SecretServerUrl => PlatformUrl + "SecretServer/";

    protected ServiceTest()
    {
        DataFile = Path.Combine(ContentRoot, "data.json");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "data.json"), DataFile);
        // The service reads its settings from its content root, so appsettings.json is copied
        // there.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), Path.Combine(ContentRoot, "appsettings.json"));
        Stub = new WebApplicationFactory<global::Program>().WithWebHostBuilder(builder => builder.UseSetting("DataFile", DataFile));
        // Port 0 lets Kestrel pick a free port. A real socket is needed because the service
        // reaches this server over HTTP.
        Stub.UseKestrel(options => options.Listen(IPAddress.Loopback, 0));
        Stub.StartServer();
        // If the bound address ends in port 51234, PlatformUrl ends in 51234/ and SecretServerUrl
        // ends in 51234/SecretServer/.
        PlatformUrl = Stub.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/";
        Service = StartService();
        Client = Service.CreateClient();
    }

    protected WebApplicationFactory<Program> StartService(bool enableLogging = true)
    {
        // The content root holds the keys and the cache file, so a service restarted on it finds
        // the same data.
        return new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder
            .UseContentRoot(ContentRoot)
            .UseSetting("CredSettings:EnableLogging", enableLogging.ToString())
            .UseSetting("CredSettings:LOG_PATH", LogFolder));
    }

    protected Task<HttpResponseMessage> SignIn(string baseUrl, string username, string password)
    {
        return Client.PostAsync("/api/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["BaseUrl"] = baseUrl,
            ["Username"] = username,
            ["Password"] = password
        }));
    }

    protected async Task<string> Jwt(string baseUrl, string username, string password)
    {
        var token = await (await SignIn(baseUrl, username, password)).Content.ReadFromJsonAsync<JsonElement>();
        // Reads jwtToken without checking the status, so a failed sign-in throws here.
        return token.GetProperty("jwtToken").GetString()!;
    }

    protected Task<HttpResponseMessage> Send(HttpMethod method, string path, string? jwt, object? body = null)
    {
        var request = new HttpRequestMessage(method, path) { Content = body == null ? null : JsonContent.Create(body) };
        if (jwt != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
        }
        return Client.SendAsync(request);
    }

    protected async Task<JsonElement> Fields(int id, string jwt)
    {
        var response = await Send(HttpMethod.Get, "/api/credential/" + id, jwt);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    protected void ChangeData(string oldValue, string newValue)
    {
        // Plain text replacement over the whole file, so every occurrence of oldValue changes, in
        // users and secrets alike.
        File.WriteAllText(DataFile, File.ReadAllText(DataFile).Replace(oldValue, newValue));
    }

    public void Dispose()
    {
        Service.Dispose();
        Stub.Dispose();
    }
}
