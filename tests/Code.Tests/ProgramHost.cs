using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Code.Tests;

/// <summary>
/// Starts the built program (bin/.../MelreVex.dll) against a temporary project folder on a port it chooses itself.
/// </summary>
public sealed class ProgramHost : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public string ProjectPath { get; }
    public HttpClient Client { get; }
    public string BaseUrl { get; private set; } = "";
    /// <summary>
    /// The output is appended from the process's reader threads, so every read and write takes the
    /// same lock.
    /// </summary>
    public string Output { get { lock (_output) return _output.ToString(); } }

    public ProgramHost(Dictionary<string, string>? environment = null, string? projectPath = null)
    {
        ProjectPath = projectPath ?? NewProjectFolder();
        // Port 0 lets the OS choose a free port. The real address is read back from the program's
        // log.
        var info = StartInfo("--urls", "http://127.0.0.1:0");
        info.Environment["CYRIRIO_CODE_PROJECT_PATH"] = ProjectPath;
        foreach (var (key, value) in environment ?? new())
            info.Environment[key] = value;

        _process = Process.Start(info)!;
        // Handlers are attached before BeginOutputReadLine/BeginErrorReadLine, so no early line is
        // lost.
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        WaitUntilListening();
        Client = new HttpClient { BaseAddress = new Uri(BaseUrl) };
    }

    public static string RepositoryRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // This walks up from the test binaries to the folder holding Code.csproj. If no such
            // folder exists, Parent becomes null at the root and this throws.
            while (!File.Exists(Path.Combine(dir!.FullName, "Code.csproj")))
                dir = dir.Parent;
            return dir.FullName;
        }
    }

    public static string NewProjectFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "melrevex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>The program's own start command: dotnet bin/{Configuration}/net10.0/MelreVex.dll args.</summary>
    public static ProcessStartInfo StartInfo(params string[] args)
    {
        // Example: BaseDirectory ".../bin/Debug/net10.0/" trims to ".../bin/Debug/net10.0". Its
        // directory is ".../bin/Debug", whose name "Debug" picks the program's matching build.
        var configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!);
        var dll = Path.Combine(RepositoryRoot, "bin", configuration, "net10.0", "MelreVex.dll");
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
        };
        info.ArgumentList.Add(dll);
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        // stubs/bin comes first, so its programs are found before any installed ones of the same
        // name. The ':' separator assumes a Unix PATH.
        info.Environment["PATH"] = Path.Combine(RepositoryRoot, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        return info;
    }

    /// <summary>Waits for the address the program logs once it listens (a port chosen beforehand could be taken meanwhile).</summary>
    private void WaitUntilListening()
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < deadline)
        {
            var listening = Regex.Match(Output, @"Now listening on: (http://127\.0\.0\.1:\d+)");
            if (listening.Success)
            {
                BaseUrl = listening.Groups[1].Value;
                return;
            }

            if (_process.HasExited)
                throw new InvalidOperationException("The program exited: " + Output);
            Thread.Sleep(200);
        }

        throw new TimeoutException("The program did not start: " + Output);
    }

    public async Task<JsonElement> GetJsonAsync(string url)
    {
        var response = await Client.GetAsync(url);
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {body}\n{Output}");
        return JsonDocument.Parse(body).RootElement;
    }

    public async Task<(HttpStatusCode Status, JsonElement Body)> PostJsonAsync(string url, object? body)
    {
        var response = await Client.PostAsJsonAsync(url, body);
        var text = await response.Content.ReadAsStringAsync();
        // An empty body gives a default element. Callers that read properties of it would then
        // throw.
        return (response.StatusCode, string.IsNullOrEmpty(text) ? default : JsonDocument.Parse(text).RootElement);
    }

    /// <summary>Saves a setting as the settings screen does: PUT /api/settings/{key}.</summary>
    public async Task SetSettingAsync(string key, object value)
    {
        var response = await Client.PutAsJsonAsync("/api/settings/" + key, new { value });
        Assert.True(response.IsSuccessStatusCode, $"{key}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}\n{Output}");
    }

    public void Dispose()
    {
        Client.Dispose();
        try
        {
            _process.Kill(true);
            _process.WaitForExit(10000);
        }
        catch (InvalidOperationException)
        {
        }

        _process.Dispose();
    }
}
