/*
 * Request body carrying an optional chat ID under the JSON key "chatId".
 */
using System.Text.Json.Serialization;

namespace Code.DTOs;

public class AssignCommitRequest
{
    [JsonPropertyName("chatId")]
    public int? ChatId { get; set; }
}
