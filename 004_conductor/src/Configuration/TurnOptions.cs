/*
 * Holds the permission and scheduling settings for turns. Static lists define the default allowed,
 * do-allowed and disallowed tool rules, and the instance properties start as array copies of them.
 * Each instance therefore gets its own arrays, so replacing or changing them leaves the static
 * lists and other instances untouched.
 */
using System.Linq;
using PriroTec.Conductor.Dispatch.Turns;

namespace PriroTec.Conductor.Configuration;

public sealed class TurnOptions
{
	/// <summary>
	/// Both job-folder rules appear in CodeAllowedTools, so writes and edits are granted only under
	/// that folder.
	/// </summary>
	public const string JobFolderWriteRule = "Write(.agent-runtime-jobs/**)";
	public const string JobFolderEditRule = "Edit(.agent-runtime-jobs/**)";
	/// <summary>
	/// Base allowlist: read and search tools, tool servers, the job-folder write rules, and Bash
	/// limited to reading, git inspection, and build or test commands.
	/// </summary>
	public static readonly System.Collections.Generic.IReadOnlyList<string> CodeAllowedTools =
	[
		"Read",
		"Glob",
		"Grep",
		"SendMessage",
		"mcp__agent-ops",
		"mcp__knowledge-base",
		JobFolderWriteRule,
		JobFolderEditRule,
		"mcp__conductor-lane",
		"Bash(cat *)",
		"Bash(head *)",
		"Bash(tail *)",
		"Bash(sed -n *)",
		"Bash(ls *)",
		"Bash(find *)",
		"Bash(grep *)",
		"Bash(rg *)",
		"Bash(wc *)",
		"Bash(git status *)",
		"Bash(git log *)",
		"Bash(git diff *)",
		"Bash(git show *)",
		"Bash(git branch *)",
		"Bash(git rev-parse *)",
		"Bash(dotnet build *)",
		"Bash(dotnet test *)",
		"Bash(npm run *)",
		"Bash(npm test *)"
	];

	/// <summary>
	/// Kept apart from the base list; it adds unrestricted Edit and Write plus git commands that
	/// change the repository.
	/// </summary>
	public static readonly System.Collections.Generic.IReadOnlyList<string> CodeDoAllowedTools =
	[
		"Edit",
		"Write",
		"Bash(git add *)",
		"Bash(git commit *)",
		"Bash(git rm *)",
		"Bash(git mv *)"
	];

	/// <summary>
	/// The spread puts the shared self-write deny rules first. Each runtime path is listed both at
	/// the root and under ** so that nested copies are covered too.
	/// </summary>
	public static readonly System.Collections.Generic.IReadOnlyList<string> CodeDisallowedTools =
	[
		// Self-write deny rules come from ClaudeTurnPermissionWriter.
		.. ClaudeTurnPermissionWriter.SelfWriteDenyRules,
		"Edit(.agent-runtime/**)",
		"Write(.agent-runtime/**)",
		"Edit(**/.agent-runtime/**)",
		"Write(**/.agent-runtime/**)",
		"Edit(.agent-runtime.json)",
		"Write(.agent-runtime.json)",
		"Edit(**/.agent-runtime.json)",
		"Write(**/.agent-runtime.json)",
		"Bash(git rm *.agent-runtime*)",
		"Bash(git mv *.agent-runtime*)",
		"PowerShell",
		"EnterWorktree",
		"Artifact",
		"AskUserQuestion",
		"ReportFindings",
		"SendFeedback",
		"ScheduleWakeup",
		"Workflow"
	];

	public bool LocalCatalogEnabled { get; set; }

	public string[] DispatchActorRoles { get; set; } = { "governance" };

	public string PermissionMode { get; set; } = "dontAsk";

	/// <summary>
	/// ToArray gives each instance its own copy of the static list.
	/// </summary>
	public string[] AllowedTools { get; set; } = CodeAllowedTools.ToArray();

	public string[] DoAllowedTools { get; set; } = CodeDoAllowedTools.ToArray();

	public string[] DisallowedTools { get; set; } = CodeDisallowedTools.ToArray();

	public string[] ResidualSkillOverrides { get; set; } = { "design", "doctor", "plugin-authoring" };

	public string CiVerifiedTag { get; set; } = "ci/verified/main";
	public string CiPublishedTag { get; set; } = "ci/published/catalog";
	public int DeliveryConfirmationAttempts { get; set; } = 15;
	public int DeliveryPollIntervalMs { get; set; } = 1000;
	public int ExecutionFailureSweepSeconds { get; set; } = 30;
	public int FinishedTurnSweepSeconds { get; set; } = 60;
	public string MergeAuthorName { get; set; } = "conductor";
	public string MergeAuthorEmail { get; set; } = "conductor@agents.example";
}
