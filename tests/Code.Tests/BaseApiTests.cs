using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace Code.Tests;

public class BaseApiTests : IDisposable
{
    private static readonly string PasswordHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("secret"))).ToLowerInvariant();

    private readonly ProgramHost _host = new(new()
    {
        ["CYRIRIO_CODE_LOGIN"] = "admin",
        ["CYRIRIO_CODE_PASSWORD"] = PasswordHash,
    }, WithProjectYml());

    private static string WithProjectYml()
    {
        var path = ProgramHost.NewProjectFolder();
        Directory.CreateDirectory(Path.Combine(path, ".cyririo"));
        File.WriteAllText(Path.Combine(path, ".cyririo", "project.yml"), "project:\n  name: \"Orchard\"\n  icon: \"apple.png\"\n");
        return path;
    }

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task LoginGivesATokenThatValidates()
    {
        var (status, body) = await _host.PostJsonAsync("/api/auth/login", new { login = "admin", password = "secret" });
        Assert.Equal(HttpStatusCode.OK, status);

        var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/validate");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", body.GetProperty("token").GetString());
        var validated = await _host.Client.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, validated.StatusCode);
        Assert.Contains("\"user\":\"admin\"", await validated.Content.ReadAsStringAsync());

        var credentials = await _host.GetJsonAsync("/api/auth/credential-status");
        Assert.False(credentials.GetProperty("isDefault").GetBoolean());
    }

    [Fact]
    public async Task WrongPasswordAndMissingTokenAreRefused()
    {
        var (status, _) = await _host.PostJsonAsync("/api/auth/login", new { login = "admin", password = "wrong" });
        Assert.Equal(HttpStatusCode.Unauthorized, status);

        var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/validate");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "not.a.token");
        Assert.NotEqual(HttpStatusCode.OK, (await _host.Client.SendAsync(request)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _host.Client.PostAsync("/api/auth/validate", null)).StatusCode);
    }

    [Fact]
    public async Task TranslationsAnswerTheBrandAndTakeMissingKeys()
    {
        var translations = await _host.GetJsonAsync("/api/translations");
        Assert.Equal("MelreVex", translations.GetProperty("brand").GetProperty("productName").GetString());
        Assert.Equal("en-US", translations.GetProperty("brand").GetProperty("locale").GetString());

        var key = "Key " + Guid.NewGuid();
        var (status, _) = await _host.PostJsonAsync("/api/translations/missing", new[] { key });
        Assert.Equal(HttpStatusCode.OK, status);
        var file = Path.Combine(ProgramHost.RepositoryRoot, "bin", "Debug", "net10.0", "translations", "en-US.tsv");
        Assert.Contains(key + "\t", File.ReadAllLines(file.Replace("Debug", Configuration)));
    }

    private static string Configuration => Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!);

    [Fact]
    public async Task ManifestNamesTheProject()
    {
        var response = await _host.Client.GetAsync("/manifest.json");
        Assert.Equal("application/manifest+json", response.Content.Headers.ContentType?.MediaType);
        Assert.Contains("\"name\":\"Orchard\"", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ClientErrorReportIsHandledAndAnEmptyOneRefused()
    {
        var (status, body) = await _host.PostJsonAsync("/api/sentry/client-error", new { message = "boom", type = "TypeError", stackTrace = "at f (app.js:1:2)" });
        // The constant DSN host cannot be reached here: the controller's own error path answers and logs.
        Assert.Equal(HttpStatusCode.InternalServerError, status);
        Assert.Equal("Failed to report error", body.GetProperty("message").GetString());
        Assert.Contains("Failed to forward client error to Sentry", _host.Output);

        var (empty, _) = await _host.PostJsonAsync("/api/sentry/client-error", new { message = "" });
        Assert.Equal(HttpStatusCode.BadRequest, empty);
    }

    [Fact]
    public async Task SettingIsSavedBroadcastAndReadBackAndAVolumeOutOfRangeRefused()
    {
        await using var hub = new HubConnectionBuilder().WithUrl(_host.BaseUrl + "/svelteChatHub").Build();
        var changed = new TaskCompletionSource<JsonElement>();
        hub.On<JsonElement>("StructuredEvent", e =>
        {
            if (e.GetProperty("type").GetString() == "settingChanged")
                changed.TrySetResult(e);
        });
        await hub.StartAsync();

        await _host.SetSettingAsync("masterSoundVolume", 0.25);
        await _host.SetSettingAsync("hooksEnabled", false);
        await _host.SetSettingAsync("theme", "light");
        var settingChanged = await changed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("masterSoundVolume", settingChanged.GetProperty("key").GetString());
        Assert.Equal(0.25, settingChanged.GetProperty("value").GetDouble());

        var settings = await _host.GetJsonAsync("/api/settings");
        Assert.Equal(0.25, settings.GetProperty("masterSoundVolume").GetDouble());
        Assert.False(settings.GetProperty("hooksEnabled").GetBoolean());
        Assert.Equal("light", settings.GetProperty("theme").GetString());
        Assert.Equal("Orchard", settings.GetProperty("projectName").GetString());

        var tooLoud = await _host.Client.PutAsJsonAsync("/api/settings/errorSoundVolume", new { value = 2 });
        Assert.Equal(HttpStatusCode.BadRequest, tooLoud.StatusCode);
        Assert.Equal(0.7, (await _host.GetJsonAsync("/api/settings")).GetProperty("errorSoundVolume").GetDouble());
    }
}
