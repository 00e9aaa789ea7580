using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Settings;

/// <summary>
/// UI rule authoring: add, remove, and view the permission rules. The shape and
/// policy checks are <see cref="PriroTec.Conductor.Dispatch.Turns.TurnPermissionRuleCheck"/>'s,
/// the storage is <see cref="ITurnPermissionRuleStore"/>'s.
/// </summary>
public sealed class TurnPermissionRuleService(
ITurnPermissionRuleStore store,
ILaneSeatStore lanes,
IOptions<ConductorOptions> options)
{
/// <summary>
/// The longest note a rule keeps.
/// </summary>
public const int MaxNoteChars = 500;

public const string LaneNeedsProjectCode = "turn.permission.rule.lane.needs.project";

public const string LaneNotFoundCode = "turn.permission.rule.lane.not.found";

public const string RoleNotFoundCode = "turn.permission.rule.role.not.found";

private TurnOptions Turns
=> options.Value.Turns;

public TurnPermissionsView View()
=> new(
  Turns.PermissionMode,
TurnPermissions.Label(Turns.AllowedTools, TurnOptions.CodeAllowedTools),
TurnPermissions.Label(Turns.DoAllowedTools, TurnOptions.CodeDoAllowedTools),
TurnPermissions.Label(Turns.DisallowedTools, TurnOptions.CodeDisallowedTools),
store.List());

/// <summary>
/// Add a rule, or, with an <paramref name="id"/>, edit one in place. A shape
/// problem, an unknown intent, a role together with a lane, an overlong note, a
/// write class or a non-read shell command at the "all" intent, a rule the
/// denylist blocks, and a duplicate are all refused with a message that says
/// which rule and why.
/// </summary>
public TurnPermissionRuleSaved Save(int? id, string? rule, string? intent, string? project, string? role, string? lane, string? note)
{
	var text = (rule ?? "").Trim();

	if (TurnPermissionRuleCheck.ShapeError(text) is { } problem) {
		throw ConductorException.Rejected(
		  "turn.permission.rule.shape.invalid",
		  ConductorMessages.Text("turn.permission.rule.shape.invalid", ("rule", rule), ("shape", problem.Text)),
		  null,
		  ErrorParams.Of(
			("rule", rule),
			("shape", problem.Text),
			("reason", problem.Reason),
			("length", problem.Length),
			("max", 400)));
	}

	var scope = (intent ?? "").Trim().ToLowerInvariant();

	if (!TurnPermissionRuleCheck.Intents.Contains(scope, StringComparer.Ordinal)) {
		throw ConductorException.Rejected(
		  "turn.permission.rule.intent.invalid",
		  ConductorMessages.Text("turn.permission.rule.intent.invalid", ("intent", intent), ("valid", string.Join(" | ", TurnPermissionRuleCheck.Intents))),
		  null,
		  ErrorParams.Of(
			("intent", intent),
			("valid", TurnPermissionRuleCheck.Intents.ToArray())));
	}

	var normalized = Blank(project) is null ? null : project!.Trim().ToLowerInvariant();

	if (normalized is { } withSpace && withSpace.Any(char.IsWhiteSpace)) {
		throw ConductorException.Rejected(
		  "turn.permission.rule.project.invalid",
		  ConductorMessages.Text("turn.permission.rule.project.invalid", ("project", project!)),
		  null,
		  ErrorParams.Of(("project", project)));
	}

	if (Blank(role) is not null && Blank(lane) is not null) {
		throw ConductorException.Rejected(
		  "turn.permission.rule.role.with.lane",
		  ConductorMessages.Text("turn.permission.rule.role.with.lane", ("role", role!.Trim()), ("lane", lane!.Trim())),
		  null,
		  ErrorParams.Of(("role", role.Trim()), ("lane", lane.Trim())));
	}

	var seats = lanes.Load();
	var normalizedLane = ResolveLane(seats, normalized, lane);
	var normalizedRole = ResolveRole(seats, normalized, role);
	var normalizedNote = Blank(note) is null ? null : note!.Trim();

	if (normalizedNote is { } keptNote && keptNote.Length > MaxNoteChars) {
		throw ConductorException.Rejected(
		  "turn.permission.rule.note.too.long",
		  ConductorMessages.Text("turn.permission.rule.note.too.long", ("length", keptNote.Length), ("max", MaxNoteChars)),
		  null,
		  ErrorParams.Of(("length", keptNote.Length), ("max", MaxNoteChars)));
	}

	if (scope == "all") {
		if (TurnPermissionRuleCheck.IsShellRule(text)) {
			if (!TurnPermissionRuleCheck.IsAllIntentShellRule(text)) {
				throw ConductorException.Rejected(
				  "turn.permission.rule.all.not.read",
				  ConductorMessages.Text("turn.permission.rule.all.not.read", ("rule", text), ("commands", string.Join(", ", TurnPermissionRuleCheck.AllIntentShellCommands))),
				  null,
				  ErrorParams.Of(("rule", text), ("commands", TurnPermissionRuleCheck.AllIntentShellCommands.ToArray())));
			}
		} else if (TurnPermissionRuleCheck.IsWriteClass(text)) {
			throw ConductorException.Rejected(
			  "turn.permission.rule.write.needs.do",
			  ConductorMessages.Text("turn.permission.rule.write.needs.do", ("rule", text)),
			  null,
			  ErrorParams.Of(("rule", text)));
		}
	}

	if (TurnPermissionRuleCheck.DenyConflict(text, Turns.DisallowedTools) is { } shadow) {
		throw ConductorException.Rejected(
		  "turn.permission.rule.denied",
		  ConductorMessages.Text("turn.permission.rule.denied", ("rule", text), ("denied", shadow)),
		  null,
		  ErrorParams.Of(("rule", text), ("denied", shadow)));
	}

	var outcome = store.Save(id, text, scope, normalized, normalizedRole, normalizedLane, normalizedNote);

	if (outcome.Missing)
		throw RuleNotFound(id!.Value);

	if (outcome.DuplicateOf is { } other)
		throw ConductorException.Conflict(
		  "turn.permission.rule.duplicate",
		  ConductorMessages.Text("turn.permission.rule.duplicate",
			("rule", text),
			("intent", scope),
			("project", normalized ?? ConductorMessages.Text("turn.permission.rule.duplicate#part.all.projects")),
			("role", normalizedRole ?? ConductorMessages.Text("turn.permission.rule.duplicate#part.all.roles")),
			("lane", normalizedLane ?? ConductorMessages.Text("turn.permission.rule.duplicate#part.all.lanes")),
			("other", other)),
		  null,
		  ErrorParams.Of(
			("rule", text),
			("intent", scope),
			("project", normalized),
			("role", normalizedRole),
			("lane", normalizedLane),
			("other", other)));

	return new TurnPermissionRuleSaved(outcome.Saved, Warnings(text, scope));
}

/// <summary>
/// Resolve a rule's lane to the canonical code the seat carries. The operator
/// types casually ("REVIEW"); the rule keeps the seat's own form. A lane needs a
/// project, and a lane no seat on that project uses is refused.
/// </summary>
private static string? ResolveLane(LanesConfig seats, string? project, string? lane)
{
	if (Blank(lane) is null)
		return null;

	var typed = lane!.Trim();

	if (project is null)
		throw ConductorException.Rejected(
		  LaneNeedsProjectCode,
		  ConductorMessages.Text(LaneNeedsProjectCode, ("lane", typed)),
		  null,
		  ErrorParams.Of(("lane", typed)));

	if (seats.Find(project, typed) is not { Lane: { } resolved })
		throw ConductorException.Rejected(
		  LaneNotFoundCode,
		  ConductorMessages.Text(LaneNotFoundCode, ("project", project), ("lane", typed), ("path", LaneSeatIdentity.OnDemandPath)),
		  null,
		  ErrorParams.Of(("project", project), ("lane", typed)));

	return resolved;
}

/// <summary>
/// Resolve a rule's role to the canonical name the seat itself carries. The
/// known set is the project's roles or, without a project, the roles any seat
/// carries. A role no seat carries is refused, naming what there is to pick.
/// </summary>
private static string? ResolveRole(LanesConfig seats, string? project, string? role)
{
	if (Blank(role) is null)
		return null;

	var name = role!.Trim();
	var known = seats.Seats
	  .Where(s => project is null || string.Equals(s.Project, project, StringComparison.OrdinalIgnoreCase))
	  .Select(s => s.EffectiveRole)
	  .Distinct(StringComparer.OrdinalIgnoreCase)
	  .Order(StringComparer.Ordinal)
	  .ToList();

	return known.FirstOrDefault(r => string.Equals(r, name, StringComparison.OrdinalIgnoreCase))
	  ?? throw RoleNotFound(name, project, known);
}

private static ConductorException RoleNotFound(string role, string? project, IReadOnlyList<string> known)
{
	var list = known.Count == 0
	  ? ConductorMessages.Text("turn.permission.rule.role.not.found#part.no.seats")
	  : string.Join(", ", known);

	var message = project is not null
	  ? ConductorMessages.Text("turn.permission.rule.role.not.found#project", ("role", role), ("project", project), ("known", list))
	  : ConductorMessages.Text(RoleNotFoundCode, ("role", role), ("known", list));

	return ConductorException.Rejected(
	  RoleNotFoundCode,
	  message,
	  null,
	  ErrorParams.Of(
		("role", role),
		("project", project),
		("known", known.Count == 0 ? null : known.ToArray())));
}

/// <summary>The refusal for an unknown id, shared by save and delete.</summary>
private static ConductorException RuleNotFound(int id)
=> ConductorException.NotFound(
  "turn.permission.rule.not.found",
  ConductorMessages.Text("turn.permission.rule.not.found", ("id", id)),
  null,
  ErrorParams.Of(("id", id)));

/// <summary>
/// Forget a rule by id. One the store does not have is not found.
/// </summary>
public void Delete(int id)
{
	if (!store.Delete(id))
		throw RuleNotFound(id);
}

private List<CodedText> Warnings(string rule, string intent)
{
	var warnings = new List<CodedText>(TurnPermissions.RuleWarningTexts(rule));
	warnings.AddRange(TurnPermissionRuleCheck.ClassWarningTexts(rule));

	var baseline = intent == "do"
	  ? Turns.AllowedTools.Concat(Turns.DoAllowedTools)
	  : Turns.AllowedTools;

	// A rule the baseline already allows is legal to save, but it changes nothing.
	if (baseline.Any(r => string.Equals((r ?? "").Trim(), rule, StringComparison.Ordinal)))
		warnings.Add(CodedText.Of(
		  "turn.permission.warning.baseline",
		  $"'{rule}' zaten tabanda: ek bu intent'te bir sey degistirmez.",
		  ("rule", rule)));

	return warnings;
}

private static string? Blank(string? text)
=> string.IsNullOrWhiteSpace(text) ? null : text;
}
