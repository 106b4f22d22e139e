using YamlDotNet.Serialization;

namespace Code.Services.Deploy.Configurations;

/// <summary>
/// One entry under <c>deploy:</c> in deploy.yml, holding the keys of every method (camelCase in YAML).
/// </summary>
public class TypedDeployConfigurationYml
{
    /// <summary>
    /// Null counts as linux. It is compared lowercased with the running platform, and entries for
    /// the other OS are skipped.
    /// </summary>
    public string? Os { get; set; }
    /// <summary>
    /// Compared lowercased. Values other than debug and docker make the deployment be skipped with
    /// a warning.
    /// </summary>
    public string Method { get; set; } = "debug";

    // debug
    public string Path { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public int Delay { get; set; } = 3;
    public int Timeout { get; set; } = 300;
    public string Watch { get; set; } = string.Empty;
    public bool ShallowCopy { get; set; }
    /// <summary>
    /// Both forms are accepted. Environment holds "KEY=VALUE" strings that override Env on equal
    /// keys, and entries without '=' are dropped.
    /// </summary>
    public Dictionary<string, string>? Env { get; set; }
    public List<string>? Environment { get; set; }
    public string? Url { get; set; }

    // docker
    public string Host { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string SshKeyPath { get; set; } = string.Empty;
    public int SshPort { get; set; } = 22;
    public string ImageName { get; set; } = string.Empty;
    public string ContainerName { get; set; } = string.Empty;
    public string DockerfilePath { get; set; } = "Dockerfile";
    public string BuildContext { get; set; } = ".";
    /// <summary>
    /// Nullable collections are null when their key is absent, and the converters replace them with
    /// empty ones.
    /// </summary>
    public List<string>? BuildArgs { get; set; }
    public List<string>? EnvironmentVariables { get; set; }
    public Dictionary<string, string>? PortMappings { get; set; }
    public Dictionary<string, string>? VolumeMappings { get; set; }
    public List<string>? Networks { get; set; }
    public bool PullLatestImage { get; set; }
    public bool RemoveExistingContainer { get; set; } = true;
    public string HealthCheckPath { get; set; } = string.Empty;
    public int HealthCheckInterval { get; set; }
    public int HealthCheckRetries { get; set; }
    public string LocalSourcePath { get; set; } = ".";
    public string RemoteWorkDir { get; set; } = string.Empty;

    /// <summary>Key <c>excludedPaths</c>, as DeployYmlValidator allows it.</summary>
    [YamlMember(Alias = "excludedPaths")]
    public List<string>? ExcludePaths { get; set; }

    // parsing and sounds
    public List<string>? Errors { get; set; }
    public List<string>? Warnings { get; set; }
    public string? StartSound { get; set; }
    public string? EndSound { get; set; }
    public double SoundVolume { get; set; } = 1.0;
}
