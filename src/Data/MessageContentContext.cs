using System.Text.Json.Serialization;

namespace Code.Data;

[JsonSerializable(typeof(MessageContent))]
[JsonSerializable(typeof(UserInputMessageContent))]
[JsonSerializable(typeof(AssistantMessageContent))]
[JsonSerializable(typeof(ToolUseContent))]
[JsonSerializable(typeof(ToolResultContent))]
[JsonSerializable(typeof(UsageInfoContent))]
[JsonSerializable(typeof(SessionInfoContent))]
[JsonSerializable(typeof(ErrorContent))]
[JsonSerializable(typeof(PermissionRequestContent))]
public partial class MessageContentContext : JsonSerializerContext;
