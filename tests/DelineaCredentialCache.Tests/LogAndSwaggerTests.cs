/*
 * Checks three things: with logging on, only non-200 answers reach the hourly JSON log; once
 * logging is off, nothing more is added; and the Swagger document is served with its note.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace DelineaCredentialCache.Tests;

public class LogAndSwaggerTests : ServiceTest
{
    [Fact]
    public async Task AnswersOtherThan200AreLoggedWhileLoggingIsOn()
    {
        // LOG_FREQUENCY is Hourly in appsettings.json.
        string logFile = Path.Combine(LogFolder, DateTime.Now.ToString("yyyyMMddHH") + ".log");
        // Starting with no file means the entries read below come only from this test.
        File.Delete(logFile);
        string jwt = await Jwt(SecretServerUrl, "alice", "alice-pass");
        await Send(HttpMethod.Get, "/api/credential/99", jwt);
        await SignIn(SecretServerUrl, "alice", "");

        var entries = JsonDocument.Parse(File.ReadAllText(logFile)).RootElement.EnumerateArray()
            .Select(entry => (entry.GetProperty("RequestURI").GetString(), entry.GetProperty("Action").GetString(), entry.GetProperty("ResponseStatus").GetInt32()));
        // The successful sign-in is absent. Only the 404 read and the 400 empty-password sign-in
        // appear, in that order.
        Assert.Equal(new[] { ("http://localhost/api/credential/99", "GetCredentials", 404), ("http://localhost/api/token", "GenerateToken", 400) }, entries);

        Service.Dispose();
        Service = StartService(enableLogging: false);
        Client = Service.CreateClient();
        await Send(HttpMethod.Get, "/api/credential/99", jwt);
        // Still two entries, because the 404 sent with logging off added none.
        Assert.Equal(2, JsonDocument.Parse(File.ReadAllText(logFile)).RootElement.GetArrayLength());
    }

    [Fact]
    public async Task SwaggerDescribesTheApiWithTheNoteOnApiToken()
    {
        Assert.Contains("This endpoint does not require authorization.", await Client.GetStringAsync("/swagger/v1/swagger.json"));
        Assert.Equal(HttpStatusCode.OK, (await Client.GetAsync("/swagger/index.html")).StatusCode);
    }
}
