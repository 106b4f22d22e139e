/*
 * Checks deploys defined in deploy.yml through the running program: a docker deploy run over ssh,
 * a failing one, a local command deploy, and the status, output, stop, restart, parser and
 * broadcast endpoints. The constructor starts a loopback listener, writes the project folder with
 * deploy.yml and deploy.parser, and starts a ProgramHost whose DOCKER_STANDIN_DIR names a folder
 * the tests read back for created containers. Deploy files are copied under _remote. Deploys run
 * in the background, so tests start them with POST calls and poll status or output.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace Code.Tests;

/// <summary>
/// Docker deploys (deploy.yml) through the started program; ssh and docker are the stand-ins of stubs/bin.
/// </summary>
public class DeployTests : IDisposable
{
    /// <summary>
    /// Root of every remoteWorkDir in deploy.yml, where the tests find the files a deploy copied.
    /// </summary>
    private readonly string _remote = ProgramHost.NewProjectFolder();
    /// <summary>
    /// Passed as DOCKER_STANDIN_DIR; its containers folder holds one file per container created.
    /// </summary>
    private readonly string _dockerState = ProgramHost.NewProjectFolder();
    private readonly ProgramHost _host;

    // The deploy's health check (curl, 10 s at most) waits on this port, which answers nothing: the deploy keeps running a while.
    private readonly TcpListener _silentPort = new(IPAddress.Loopback, 0);

    /// <summary>
    /// The listener starts first so that port 0 becomes a real port, which LocalEndpoint then gives
    /// for the web deploy's port mapping.
    /// </summary>
    public DeployTests()
    {
        _silentPort.Start();
        var path = ProgramHost.NewProjectFolder();
        var config = Path.Combine(path, ".cyririo");
        Directory.CreateDirectory(config);
        Directory.CreateDirectory(Path.Combine(path, "app"));
        // index.html must be copied; secret.txt is excluded by the deploy and must stay local.
        File.WriteAllText(Path.Combine(path, "app", "Dockerfile"), "FROM alpine\nCOPY . /srv\n");
        File.WriteAllText(Path.Combine(path, "app", "index.html"), "hello");
        File.WriteAllText(Path.Combine(path, "app", "secret.txt"), "kept local");
        // broken has no Dockerfile, so its image build fails on reading it.
        Directory.CreateDirectory(Path.Combine(path, "broken"));
        // Lines starting with "STDERR: ERROR" count as deploy errors.
        File.WriteAllText(Path.Combine(config, "deploy.parser"), "[ERROR]\n^STDERR: ERROR\n[/ERROR]\n");
        // Four entries, of which the status list shows three: upload uses the ftp method and is
        // left out, while local has no method and runs its command here with GREETING set from
        // env.
        File.WriteAllText(Path.Combine(config, "deploy.yml"), $"""
            deploy:
              web:
                method: docker
                host: 127.0.0.1
                username: deployer
                imageName: web-image
                containerName: web
                localSourcePath: app
                remoteWorkDir: {_remote}/web
                excludedPaths:
                  - secret.txt
                portMappings:
                  "{((IPEndPoint)_silentPort.LocalEndpoint).Port}": "80"
                timeout: 60
              broken:
                method: docker
                host: 127.0.0.1
                username: deployer
                imageName: broken-image
                localSourcePath: broken
                remoteWorkDir: {_remote}/broken
              upload:
                method: ftp
                host: 127.0.0.1
              local:
                path: app
                command: "echo serving $GREETING; exec sleep 60"
                env:
                  GREETING: hello
            """);
        // The only environment variable added points the docker tool at _dockerState.
        _host = new ProgramHost(new() { ["DOCKER_STANDIN_DIR"] = _dockerState }, path);
    }

    /// <summary>
    /// The host goes first, while the listener is still open for any health check in flight.
    /// </summary>
    public void Dispose()
    {
        _host.Dispose();
        _silentPort.Stop();
    }

    /// <summary>
    /// Polls every 250 ms for up to 60 s until the deploy is not running. There is no lower time
    /// bound, so it is called only after the start request has been answered.
    /// </summary>
    private async Task<JsonElement> WaitForDeployAsync(string name)
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            var deploy = await _host.GetJsonAsync($"/api/Deploy/status/{name}");
            if (!deploy.GetProperty("isRunning").GetBoolean())
                return deploy;
            Assert.True(DateTime.UtcNow < deadline, $"deploy {name} did not finish: {deploy}");
            await Task.Delay(250);
        }
    }

    /// <summary>
    /// Polls the output up to 100 × 200 ms = 20 s for the given text and fails the test if it never
    /// appears.
    /// </summary>
    private async Task WaitForOutputAsync(string name, string text)
    {
        for (var i = 0; i < 100; i++)
        {
            var output = (await _host.GetJsonAsync($"/api/Deploy/output/{name}")).GetProperty("output").GetString();
            if (output!.Contains(text))
                return;
            await Task.Delay(200);
        }

        Assert.Fail($"deploy {name} never wrote '{text}'");
    }

    [Fact]
    public async Task StatusListsTheDeploysOfDeployYmlLeavingOutAnUnknownMethod()
    {
        var list = await _host.GetJsonAsync("/api/Deploy/status");
        // Deploys are listed in deploy.yml order, without upload.
        Assert.Equal(["web", "broken", "local"], list.GetProperty("deploys").EnumerateArray().Select(d => d.GetProperty("name").GetString()));
        var web = await _host.GetJsonAsync("/api/Deploy/status/web");
        Assert.Equal("docker", web.GetProperty("type").GetString());
        Assert.Equal("Idle", web.GetProperty("status").GetString());
        Assert.False(web.GetProperty("isRunning").GetBoolean());
    }

    [Fact]
    public async Task StartRunsTheStepsOverSshAndDockerAndKeepsAndBroadcastsTheOutput()
    {
        // Started before the deploy so the deployStarted event is not missed.
        await using var hub = new HubConnectionBuilder().WithUrl(_host.BaseUrl + BuildTests.HubPath).Build();
        var events = new ConcurrentQueue<string>();
        hub.On<JsonElement>("deployStatusUpdate", e => events.Enqueue(e.GetProperty("eventType").GetString()!));
        await hub.StartAsync();

        var (status, _) = await _host.PostJsonAsync("/api/Deploy/start/web", null);
        Assert.Equal(HttpStatusCode.OK, status);
        var deploy = await WaitForDeployAsync("web");

        var output = deploy.GetProperty("output").GetString()!;
        Assert.Contains("STDOUT: SSH connection successful", output);
        Assert.Contains("naming to docker.io/library/web-image", output);
        Assert.Contains("Status: SUCCESS", output);
        // The status and the output endpoint give the same kept output.
        Assert.Equal(output, (await _host.GetJsonAsync("/api/Deploy/output/web")).GetProperty("output").GetString());
        Assert.Equal("hello", File.ReadAllText(Path.Combine(_remote, "web", "index.html")));
        // excludedPaths keeps secret.txt out of the remote copy.
        Assert.False(File.Exists(Path.Combine(_remote, "web", "secret.txt")));
        // Exactly one container file named after containerName was created.
        Assert.Single(Directory.GetFiles(Path.Combine(_dockerState, "containers")), f => Path.GetFileName(f) == "web");
        // deployStopped can come after the status shows not running, so this waits up to 2 s for
        // it.
        for (var i = 0; i < 20 && !events.Contains("deployStopped"); i++)
            await Task.Delay(100);
        // Only these two events, in this order, were sent for the whole run.
        Assert.Equal(["deployStarted", "deployStopped"], events.ToArray());
    }

    [Fact]
    public async Task FailingStepEndsTheDeployWithItsError()
    {
        await _host.PostJsonAsync("/api/Deploy/start/broken", null);
        var deploy = await WaitForDeployAsync("broken");

        var output = deploy.GetProperty("output").GetString()!;
        // The parser's STDERR rule matched the docker error line.
        Assert.Contains("STDERR: ERROR: failed to read dockerfile", output);
        Assert.Contains("=== DEPLOYMENT FAILED ===", output);
        // The failure report names the step and its exit code.
        Assert.Contains("Step 5 failed with exit code 1", output);
    }

    [Fact]
    public async Task StopEndsARunningDeployAndRestartRunsItAgain()
    {
        await _host.PostJsonAsync("/api/Deploy/start/web", null);
        await WaitForOutputAsync("web", "Checking container status"); // the deploy sleeps 5 s after this
        var (stopped, _) = await _host.PostJsonAsync("/api/Deploy/stop/web", null);
        Assert.Equal(HttpStatusCode.OK, stopped);
        // The status is Stopped as soon as the stop call has been answered.
        Assert.Equal("Stopped", (await _host.GetJsonAsync("/api/Deploy/status/web")).GetProperty("status").GetString());
        await Task.Delay(TimeSpan.FromSeconds(7)); // the stopped run goes no further
        // Waiting past the 5 s sleep shows the stopped run wrote nothing more.
        Assert.DoesNotContain("STDOUT: Container status after 5 seconds", (await _host.GetJsonAsync("/api/Deploy/output/web")).GetProperty("output").GetString());
        var (restarted, _) = await _host.PostJsonAsync("/api/Deploy/restart/web", null);
        Assert.Equal(HttpStatusCode.OK, restarted);
        // Restart answers with the deploy already running, before it finishes.
        Assert.Equal("Running", (await _host.GetJsonAsync("/api/Deploy/status/web")).GetProperty("status").GetString());
        Assert.Contains("Status: SUCCESS", (await WaitForDeployAsync("web")).GetProperty("output").GetString());
    }

    [Fact]
    public async Task DebugDeployRunsItsCommandHereUntilStopped()
    {
        var (started, _) = await _host.PostJsonAsync("/api/Deploy/start/local", null);
        Assert.Equal(HttpStatusCode.OK, started);
        // The env value reached the command, which prints "serving hello".
        await WaitForOutputAsync("local", "serving hello");
        Assert.Equal("Running", (await _host.GetJsonAsync("/api/Deploy/status/local")).GetProperty("status").GetString());

        await _host.PostJsonAsync("/api/Deploy/stop/local", null);
        var deploy = await _host.GetJsonAsync("/api/Deploy/status/local");
        Assert.False(deploy.GetProperty("isRunning").GetBoolean());
        // The output holds only the echo line, as exec sleep prints nothing.
        Assert.Equal("serving hello\n", deploy.GetProperty("output").GetString());
    }

    [Fact]
    public async Task BroadcastSendsTheDeployListToHubClients()
    {
        await using var hub = new HubConnectionBuilder().WithUrl(_host.BaseUrl + BuildTests.HubPath).Build();
        var lists = new ConcurrentQueue<JsonElement>();
        hub.On<JsonElement>("deployListUpdate", lists.Enqueue);
        await hub.StartAsync();

        var (status, _) = await _host.PostJsonAsync("/api/Deploy/broadcast", null);
        Assert.Equal(HttpStatusCode.OK, status);
        for (var i = 0; i < 50 && lists.IsEmpty; i++)
            await Task.Delay(100);
        Assert.True(lists.TryDequeue(out var list));
        // The broadcast list has the same names, in the same order, as the status endpoint.
        Assert.Equal(["web", "broken", "local"], list.GetProperty("deploys").EnumerateArray().Select(d => d.GetProperty("name").GetString()));
    }

    [Fact]
    public async Task ParserAnswersTheDeployParserRules()
    {
        var parser = await _host.GetJsonAsync("/api/Deploy/parser");
        // The deploy.parser content is returned unchanged.
        Assert.Equal("[ERROR]\n^STDERR: ERROR\n[/ERROR]\n", parser.GetProperty("content").GetString());
    }

    [Fact]
    public async Task UnknownDeployNameIsAnsweredNotFound()
    {
        var response = await _host.Client.GetAsync("/api/Deploy/status/nope");
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.Contains("Deploy 'nope' not found", await response.Content.ReadAsStringAsync());
        // The output endpoint also answers 404 for an unknown deploy.
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Client.GetAsync("/api/Deploy/output/nope")).StatusCode);
    }
}
