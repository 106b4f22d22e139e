/*
 * Carries the login and password given for first-time setup.
 */
namespace Code.Controllers;

public class SetupFirstTimeRequest
{
    /// <summary>
    /// Both properties default to empty, not null.
    /// </summary>
    public string Login { get; set; } = "";
    public string Password { get; set; } = "";
}
