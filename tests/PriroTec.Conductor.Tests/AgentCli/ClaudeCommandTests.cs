/*
 * Checks the argument lists built for the claude command line: a one-shot print run both through
 * WSL and directly on Windows, and the argv of each session verb for the Windows target.
 */
using PriroTec.AgentCli;

namespace PriroTec.Conductor.Tests.AgentCli;

public class ClaudeCommandTests
{
    [Fact]
    public void Print_command_runs_claude_in_the_work_dir_with_the_curated_surface()
    {
        var env = new Dictionary<string, string> { ["ANTHROPIC_BASE_URL"] = "http://localhost:5100/local-anthropic" };
        // Through WSL the command becomes wsl --exec bash -lc with one script that changes into
        // the work dir and execs claude. The prompt goes on standard input, not in the argv, and
        // each child variable name is added to WSLENV so it crosses into WSL.
        var wsl = ClaudeCliCommand.BuildPrint(ClaudeCliLauncher.Wsl("claude"), "merhaba", "qwen3-8b", ["Read", "Write"], "/tmp/is", childEnvironment: env);

        Assert.Equal("wsl", wsl.FileName);
        Assert.Equal(["--exec", "bash", "-lc"], wsl.Arguments.Take(3));
        Assert.Equal("cd /tmp/is && exec claude -p --output-format stream-json --verbose --model qwen3-8b --tools Read,Write --allowedTools Read,Write",
            wsl.Arguments[3]);
        Assert.Equal("merhaba", wsl.StandardInput);
        Assert.Contains("ANTHROPIC_BASE_URL", wsl.Environment!["WSLENV"]);

        // A Windows target runs the executable itself with the work dir as its working directory,
        // and a null model leaves --model out entirely.
        var windows = ClaudeCliCommand.BuildPrint(new ClaudeCliLauncher(LaunchTarget.Windows, null, "claude.exe"), "p", null, ["Read"], "/w");
        Assert.Equal(("claude.exe", "/w"), (windows.FileName, windows.WorkingDirectory));
        Assert.DoesNotContain("--model", windows.Arguments);
    }

    [Theory]
    [InlineData("roster", "agents --json --all")]
    [InlineData("logs", "logs t-1")]
    [InlineData("stop", "stop t-1")]
    [InlineData("auth", "auth status --json")]
    [InlineData("launch", "--bg -n s1 --permission-mode acceptEdits --allowedTools Read,Edit --model m -- govde")]
    [InlineData("resume", "--bg --resume 7cd1eab0-fb41-462c-9612-3b9717993380 -- mesaj")]
    public void Session_verbs_compose_the_claude_argv(string verb, string expected)
    {
        // Each builder here gets the Windows target and no distro, so the argv carries no wsl
        // prefix; launch and resume place their message after a -- separator.
        var command = verb switch
        {
            "roster" => ClaudeSessionCommand.BuildRoster(LaunchTarget.Windows, null, "claude", true),
            "logs" => ClaudeSessionCommand.BuildLogs(LaunchTarget.Windows, null, "claude", "t-1"),
            "stop" => ClaudeSessionCommand.BuildStop(LaunchTarget.Windows, null, "claude", "t-1"),
            "auth" => ClaudeSessionCommand.BuildAuthStatus(LaunchTarget.Windows, null, "claude"),
            "launch" => ClaudeSessionCommand.BuildLaunch(LaunchTarget.Windows, null, "claude", "s1", "govde", "/w", null,
                "acceptEdits", ["Read", "Edit"], [], model: "m"),
            _ => ClaudeSessionCommand.BuildResume(LaunchTarget.Windows, null, "claude", "7cd1eab0-fb41-462c-9612-3b9717993380", "/w", "mesaj"),
        };
        Assert.Equal(expected, string.Join(" ", command.Arguments));
    }
}
