namespace Code.Services.Deploy.Configurations;

/// <summary>
/// Typed configuration of one deployment; <see cref="Type"/> is its deploy.yml method.
/// </summary>
public abstract class DeployTypeConfiguration
{
    /// <summary>
    /// Must equal the lowercased method name that DeploySettingsService switches on when building
    /// this configuration.
    /// </summary>
    public abstract string Type { get; }
    /// <summary>
    /// Defaults to 300, the same as the YAML class, so entries without a timeout key keep that
    /// value.
    /// </summary>
    public int Timeout { get; set; } = 300;
    public List<string> Errors { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
}

/// <summary>
/// Deployment that runs a local command (method: debug).
/// </summary>
public class DebugDeployConfiguration : DeployTypeConfiguration
{
    public override string Type => "debug";
    public string Path { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public int Delay { get; set; } = 3;
    public string Watch { get; set; } = string.Empty;
    public bool ShallowCopy { get; set; }
    public string Url { get; set; } = string.Empty;
    /// <summary>
    /// Merged from the YAML env map and environment list, and list entries win on equal keys.
    /// </summary>
    public Dictionary<string, string> Env { get; set; } = new();
}

/// <summary>
/// Deployment that copies the sources to a host over ssh and runs them there in docker (method: docker).
/// </summary>
public class DockerDeployConfiguration : DeployTypeConfiguration
{
    public override string Type => "docker";
    public string Host { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string SshKeyPath { get; set; } = string.Empty;
    public int SshPort { get; set; } = 22;
    public string ImageName { get; set; } = string.Empty;
    public string ContainerName { get; set; } = string.Empty;
    public string DockerfilePath { get; set; } = "Dockerfile";
    public string BuildContext { get; set; } = ".";
    public List<string> BuildArgs { get; set; } = [];
    public List<string> EnvironmentVariables { get; set; } = [];
    public Dictionary<string, string> PortMappings { get; set; } = new();
    public Dictionary<string, string> VolumeMappings { get; set; } = new();
    public List<string> Networks { get; set; } = [];
    public bool PullLatestImage { get; set; }
    /// <summary>
    /// Defaults to true, as in the YAML class, so an existing container is removed unless
    /// deploy.yml says otherwise.
    /// </summary>
    public bool RemoveExistingContainer { get; set; } = true;
    public string HealthCheckPath { get; set; } = string.Empty;
    public int HealthCheckInterval { get; set; }
    public int HealthCheckRetries { get; set; }
    public string LocalSourcePath { get; set; } = ".";
    public string RemoteWorkDir { get; set; } = string.Empty;
    /// <summary>
    /// Filled from the YAML key excludedPaths and empty when the key is absent.
    /// </summary>
    public List<string> ExcludePaths { get; set; } = [];
}
