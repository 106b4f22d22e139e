using System.Diagnostics;

namespace Code.Tests;

public class HooksModeTests
{
    private static (int ExitCode, string Output) RunHook(string projectPath, string json)
    {
        var info = ProgramHost.StartInfo("--hook");
        info.Environment["CYRIRIO_CODE_PROJECT_PATH"] = projectPath;
        using var process = Process.Start(info)!;
        process.StandardInput.Write(json);
        // Closing stdin ends the tool call's JSON. The output is read to its end before
        // WaitForExit, so a full pipe cannot stall the child.
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void DeniedCommandIsBlockedAndOthersPass()
    {
        var project = ProgramHost.NewProjectFolder();
        Directory.CreateDirectory(Path.Combine(project, ".cyririo"));
        File.WriteAllText(Path.Combine(project, ".cyririo", "hooks.yml"),
            "PreToolUse:\n  Bash:\n    - Type: deny\n      Pattern: rm -rf\n      Message: Deleting folders is not allowed\n");

        var denied = RunHook(project, """{"hook_event_name":"PreToolUse","tool_name":"Bash","tool_input":{"command":"rm -rf build"}}""");
        // A denial still exits with code 0. The decision travels in the JSON printed on stdout,
        // not in the exit code.
        Assert.Equal(0, denied.ExitCode);
        Assert.Contains("\"permissionDecision\":\"deny\"", denied.Output);
        Assert.Contains("Deleting folders is not allowed", denied.Output);

        var allowed = RunHook(project, """{"hook_event_name":"PreToolUse","tool_name":"Bash","tool_input":{"command":"ls -la"}}""");
        Assert.Equal(0, allowed.ExitCode);
        // An allowed call prints nothing.
        Assert.Equal("", allowed.Output.Trim());
    }
}
