namespace PriroTec.Conductor.Mcp;

/// <summary>Sandbox yuzeyli lane'in ajana bildirdigi yurutme kurali.</summary>
public static class ExecuteTool
{
    public const string SandboxLaneWarning =
        "This lane's surface is the sandbox: it has no direct MCP servers. Run MCP work as a sandbox job " +
        "(" + SandboxTools.RunSandboxJobName + ", then " + SandboxTools.ReadSandboxResultName + "); the guide is " +
        ".agent-runtime-jobs/_guide/README.md (or " + SandboxTools.ReadSandboxGuideName + ").";
}
