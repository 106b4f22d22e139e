using System.Diagnostics;
using System.Net;
using System.Text.Json;

namespace Code.Tests;

/// <summary>
/// Whisper models are looked up in {temp}/code/whisper; each program here gets its own temp folder (TMPDIR).
/// No Whisper model can be had on these machines (the model hub is not reachable and no package ships one).
/// </summary>
public class SpeechRecognitionTests : IDisposable
{
    /// <summary>
    /// xunit builds a new instance for every test, so each test gets its own temp folder as TMPDIR
    /// and sees only the model files it writes itself.
    /// </summary>
    private readonly string _temp = ProgramHost.NewProjectFolder();
    private readonly ProgramHost _host;

    public SpeechRecognitionTests()
    {
        _host = new ProgramHost(new() { ["TMPDIR"] = _temp });
    }

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task ModelStatusReportsWhichModelsArePresent()
    {
        Directory.CreateDirectory(Path.Combine(_temp, "code", "whisper"));
        // The status only reports presence and size, so 2048 zero bytes are enough; the size must
        // come back as exactly 2048.
        File.WriteAllBytes(Path.Combine(_temp, "code", "whisper", "ggml-tiny.bin"), new byte[2048]);

        var tiny = await _host.GetJsonAsync("/api/SpeechRecognition/models/status?modelName=tiny");
        Assert.Equal("ggml-tiny.bin", tiny.GetProperty("modelName").GetString());
        Assert.True(tiny.GetProperty("isAvailable").GetBoolean());
        Assert.Equal(2048, tiny.GetProperty("sizeInBytes").GetInt64());

        // Without modelName the status names ggml-small.bin, which is never written here, so it
        // must report unavailable.
        var small = await _host.GetJsonAsync("/api/SpeechRecognition/models/status");
        Assert.Equal("ggml-small.bin", small.GetProperty("modelName").GetString());
        Assert.False(small.GetProperty("isAvailable").GetBoolean());
    }

    [Fact]
    public async Task ModelDownloadIsTriedAndItsFailureReported()
    {
        // A failed download still answers 200; failure shows only in success false and a size of
        // 0, and no partial file may be left in the model folder.
        var (status, body) = await _host.PostJsonAsync("/api/SpeechRecognition/models/download", new { modelName = "ggml-tiny.bin" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(body.GetProperty("success").GetBoolean());
        Assert.Equal(0, body.GetProperty("sizeInBytes").GetInt64());
        Assert.False(File.Exists(Path.Combine(_temp, "code", "whisper", "ggml-tiny.bin")));
    }

    [Fact]
    public async Task TranscribeWithoutAModelAnswersThatTheModelCouldNotBeHad()
    {
        var wav = Path.Combine(_temp, "hello.wav");
        // espeak-ng must be installed. Waiting for it to exit makes sure the wav file is complete
        // before it is read.
        using (var espeak = Process.Start("espeak-ng", ["-w", wav, "hello world"]))
            espeak.WaitForExit();

        using var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(File.ReadAllBytes(wav)), "audioFile", "hello.wav" },
            { new StringContent("ggml-tiny.bin"), "modelName" }
        };
        var response = await _host.Client.PostAsync("/api/SpeechRecognition/transcribe", form);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.False(body.GetProperty("success").GetBoolean());
        Assert.Equal("Failed to download Whisper model: ggml-tiny.bin", body.GetProperty("errorMessage").GetString());

        // This form has only modelName and no audioFile, so the request fails on the missing
        // audio.
        using var empty = new MultipartFormDataContent { { new StringContent("ggml-tiny.bin"), "modelName" } };
        var missing = await _host.Client.PostAsync("/api/SpeechRecognition/transcribe", empty);
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        Assert.Contains("No audio file provided", await missing.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task CommandWithServerSoundsOnLooksUpTheSoundAndHandsItToNAudio()
    {
        // ServerSoundService reads {working directory}/wwwroot/sounds/{name}.mp3; the program runs in this process's directory
        var sounds = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "sounds");
        // This folder is the test process's working directory, not the per-test temp folder, so
        // complete.mp3 stays there for other tests that run from it.
        Directory.CreateDirectory(sounds);
        // One frame at 128 kbit/s and 44.1 kHz is 144 × 128000 / 44100 = 417 bytes without
        // padding.
        var frame = new byte[417];
        (frame[0], frame[1], frame[2], frame[3]) = (0xFF, 0xFB, 0x90, 0x64); // MPEG-1 Layer III, 128 kbit/s, 44.1 kHz, silent
        File.WriteAllBytes(Path.Combine(sounds, "complete.mp3"), Enumerable.Repeat(frame, 8).SelectMany(f => f).ToArray());

        Directory.CreateDirectory(Path.Combine(_host.ProjectPath, ".code", "commands"));
        File.WriteAllText(Path.Combine(_host.ProjectPath, ".code", "commands", "done.md"), "All done.");
        await _host.SetSettingAsync("serverSideSounds", true);
        var (status, body) = await _host.PostJsonAsync("/api/command/execute", new { command = "/done.md", chatId = 1 });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("All done.", body.GetProperty("output").GetString());

        // Playback runs after the command has answered, so this polls the log for both lines, up
        // to 50 × 200 ms = 10 s, and stops as soon as both appear.
        for (var i = 0; i < 50 && !(_host.Output.Contains("not supported on this platform") && _host.Output.Contains("Failed to load sound file")); i++)
            await Task.Delay(200);
        Assert.Contains("Looking for sound file: " + Path.Combine(sounds, "complete.mp3"), _host.Output);
        Assert.Contains("Server-side sound playback not supported on this platform", _host.Output);
        Assert.Contains("Failed to load sound file: " + Path.Combine(sounds, "complete.mp3"), _host.Output);
        // The program must still answer requests after the failed playback.
        Assert.Equal(HttpStatusCode.OK, (await _host.Client.GetAsync("/api/SpeechRecognition/models/status")).StatusCode);
    }
}
