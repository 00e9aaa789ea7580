/*
 * Covers the WSL path and shell-quoting helpers, and the scanner that flags raw tool-call markup
 * in streamed text.
 */
using System.Text;
using PriroTec.AgentCli;

namespace PriroTec.Conductor.Tests;

public class AgentCliTests
{
    [Fact]
    public void WslBridge_converts_paths_and_quotes_for_the_shell()
    {
        // A Windows drive path maps under /mnt with a lower-case drive letter, while on other
        // systems the path comes back unchanged.
        if (OperatingSystem.IsWindows())
        {
            Assert.Equal("/mnt/c/dev/x", WslBridge.ToWslPath(@"C:\dev\x"));
        }
        else
        {
            Assert.Equal("/tmp/x", WslBridge.ToWslPath("/tmp/x"));
        }

        Assert.Equal("plain-value", WslBridge.ShellQuote("plain-value"));
        // An embedded single quote closes the quoted run, adds an escaped quote and reopens the
        // run; an empty string still yields a quoted empty word.
        Assert.Equal("'it'\\''s here'", WslBridge.ShellQuote("it's here"));
        Assert.Equal("''", WslBridge.ShellQuote(""));
        Assert.Equal(["-d", "Ubuntu", "--exec", "bash", "-lc", "true"], WslBridge.BashLc("true", "Ubuntu"));
    }

    [Fact]
    public void ToolProtocolScanner_tells_raw_tool_call_text_from_normal_text()
    {
        var normal = new ToolProtocolScanner();
        normal.Append(Encoding.UTF8.GetBytes("data: {\"text\":\"merhaba\"}"));
        Assert.False(normal.IsMalformed);

        // Parcaya bolunen isaret de yakalanir.
        var raw = new ToolProtocolScanner();
        // The marker is split across two Append calls, so the scanner has to keep state between
        // chunks.
        raw.Append(Encoding.UTF8.GetBytes("once <func"));
        raw.Append(Encoding.UTF8.GetBytes("tion=read_file>"));
        Assert.True(raw.IsMalformed);

        // A following structured tool_use block clears the flag again.
        raw.Append(Encoding.UTF8.GetBytes("{\"type\":\"tool_use\"}"));
        Assert.False(raw.IsMalformed);
    }
}
