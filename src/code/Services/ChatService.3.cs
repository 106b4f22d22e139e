namespace Code.Services;

public partial class ChatService
{
}
