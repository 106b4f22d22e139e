/*
 * Holds auto-fix switches, a timer interval defaulting to 10000 ms (10 seconds) and a concurrency
 * limit defaulting to one.
 */
namespace Code.Models;

public class AutoFixSettings
{
    public bool IsEnabled { get; set; }

    public bool EnabledByDefault { get; set; }

    public int TimerIntervalMs { get; set; } = 10000;

    public int MaxConcurrentAutomationChats { get; set; } = 1;
}
