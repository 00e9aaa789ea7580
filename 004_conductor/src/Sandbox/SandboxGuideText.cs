/*
 * Builds the Markdown guide that tells an agent how to run a sandbox job, and names where that
 * guide lives under the jobs folder. Compose appends localized fragments from ConductorMessages in
 * a fixed order into one StringBuilder, with a literal example env.json and script.ts in between.
 * Which fragments appear depends on the guide's Version, ReferenceNote, References and
 * RuntimeUsage. The role and wait seconds fill in the example and the call instructions.
 */
using System.Text;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Sandbox;

/// <summary>
/// 案内の置き場所と、案内の本文の組み立て
/// </summary>
public static class SandboxGuideText
{
    /// <summary>案内だと判定する job folder 名</summary>
    public const string DirName = "_guide";

    /// <summary>案内の入口</summary>
    public const string ReadmeFile = "README.md";

    /// <summary>案内用 MCP 索引の置き場所</summary>
    public const string ReferenceDir = "reference";

    /// <summary>案内の本体</summary>
    public const string RuntimeUsageFile = "runtime-USAGE.md";

    /// <summary>案内の相対パス</summary>
    public const string RelativeDir = ".agent-runtime-jobs/_guide";

    /// <summary>案内 README</summary>
    public const string RelativeReadme = ".agent-runtime-jobs/_guide/README.md";

    /// <summary>role が空のときに env.json の MCP_ACTOR_ROLE へ入れる値</summary>
    public static string RolePlaceholder =>
        PriroTec.Conductor.Messages.ConductorMessages.Text("sandbox.guide.role.placeholder");

    /// <summary>
    /// 案内の本文を組み立てる。role が空なら <see cref="RolePlaceholder"/> を使う
    /// </summary>
    public static string Compose(SandboxGuide guide, string role, int waitSeconds)
    {
        // A null, empty or whitespace-only role gets the placeholder. Any other role is trimmed,
        // so " reviewer " becomes "reviewer" inside the example JSON.
        var roleValue = string.IsNullOrWhiteSpace(role) ? RolePlaceholder : role.Trim();
        var sb = new StringBuilder();
        sb.Append(ConductorMessages.Text("sandbox.guide#part.title"));
        // A null Version selects the separate "none" fragment rather than passing null into the
        // version placeholder.
        sb.Append(guide.Version is { } v
            ? ConductorMessages.Text("sandbox.guide#part.version", ("version", v))
            : ConductorMessages.Text("sandbox.guide#part.version.none"));
        sb.Append(ConductorMessages.Text("sandbox.guide#part.source",
            ("guideTool", "read_sandbox_guide")));
        var referenceNote = guide.ReferenceNote;
        // The reference warning fragment is added only when the guide carries a note. Otherwise
        // nothing marks its absence.
        if (referenceNote != null)
        {
            sb.Append(ConductorMessages.Text("sandbox.guide#part.reference.warning", ("note", referenceNote)));
        }

        sb.Append(ConductorMessages.Text("sandbox.guide#part.job.folder",
            ("jobsDir", ".agent-runtime-jobs"), ("guideDir", RelativeDir), ("dirName", DirName)));
        // The example job files are appended as literal text, not message keys, so they read the
        // same in every language.
        sb.Append("`.agent-runtime-jobs/read-phase/env.json`\n\n");
        sb.Append("```json\n");
        // Doubled braces are interpolation escapes and print as single literal braces around the
        // JSON object.
        sb.Append($"{{ \"TASK_REF\": \"AIT-1\", \"PHASE\": \"1\", \"MCP_ACTOR_ROLE\": \"{roleValue}\" }}\n");
        sb.Append("```\n\n");
        sb.Append("`.agent-runtime-jobs/read-phase/script.ts`\n\n");
        sb.Append("```ts\n");
        sb.Append("import { getPhase } from \"../../servers/agent-ops/index.js\";\n\n");
        sb.Append("export default async () => {\n");
        sb.Append("  const env = await getPhase({ task_ref: process.env.TASK_REF!, phase_number: Number(process.env.PHASE) });\n");
        sb.Append("  if (!env.succeeded) throw new Error(`${env.code}: ${env.message}`);\n");
        sb.Append("  return { result: env.result };\n");
        sb.Append("};\n");
        sb.Append("```\n\n");
        sb.Append(ConductorMessages.Text("sandbox.guide#part.call",
            ("runTool", "run_sandbox_job"),
            ("waitSeconds", waitSeconds), ("resultTool", "read_sandbox_result")));
        sb.Append(ConductorMessages.Text("sandbox.guide#part.outcome",
            ("resultTool", "read_sandbox_result")));
        sb.Append(ConductorMessages.Text("sandbox.guide#part.dont",
            ("envFile", "env.json"), ("scriptFile", "script.ts"),
            ("runTool", "run_sandbox_job"), ("resultTool", "read_sandbox_result")));
        sb.Append(ConductorMessages.Text("sandbox.guide#part.script.rules"));
        sb.Append(ConductorMessages.Text("sandbox.guide#part.reference.header"));
        // An empty reference list gets a fallback fragment that points back to the guide tool,
        // instead of an empty header.
        if (guide.References.Count == 0)
        {
            sb.Append(ConductorMessages.Text("sandbox.guide#part.reference.none",
                ("guideTool", "read_sandbox_guide")));
        }
        else
        {
            sb.Append(ConductorMessages.Text("sandbox.guide#part.reference.list",
                ("referenceDir", ReferenceDir), ("guideTool", "read_sandbox_guide")));
            foreach (var srv in guide.References)
            {
                // Each server line is the entry fragment, then an optional import suffix, then "):
                // " and the comma-joined tool names. For example, tools a and b end the line with
                // "): a, b" and a newline.
                sb.Append(ConductorMessages.Text("sandbox.guide#part.reference.entry",
                    ("referenceDir", ReferenceDir), ("server", srv.Server),
                    ("count", srv.ToolNames.Count)));
                if (srv.Import != null)
                {
                    sb.Append($", import `{srv.Import}`");
                }
                sb.Append("): ");
                sb.Append(string.Join(", ", srv.ToolNames));
                sb.Append('\n');
            }
        }
        sb.Append(ConductorMessages.Text("sandbox.guide#part.detail.header"));
        // Only whether RuntimeUsage is present matters here. Its content is not appended, and the
        // text just names RuntimeUsageFile.
        sb.Append(guide.RuntimeUsage != null
            ? ConductorMessages.Text("sandbox.guide#part.runtime.usage", ("file", RuntimeUsageFile))
            : ConductorMessages.Text("sandbox.guide#part.runtime.usage.none"));
        return sb.ToString();
    }
}
