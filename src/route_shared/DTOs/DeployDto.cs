using System.Text.Json.Serialization;

namespace Code.DTOs;

/// <summary>
/// DTO for list of deploys
/// </summary>
public class DeployListDto
{
    [JsonPropertyName("deploys")]
    public List<DeployDto> Deploys { get; set; } = new();

    [JsonPropertyName("totalCount")]
    public int TotalCount { get; set; }

    [JsonPropertyName("runningCount")]
    public int RunningCount { get; set; }

    [JsonPropertyName("parsingError")]
    public string ParsingError { get; set; } = string.Empty;

    [JsonPropertyName("parsingErrorTime")]
    public DateTime? ParsingErrorTime { get; set; }
}
