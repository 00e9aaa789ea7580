/*
 * Checks a build step added in the wizard against the HEAD tree. A non-npm step must name a
 * solution or project file in that tree. An npm step needs a package.json in the target directory
 * that parses, lists the named script, and whose script neither runs without end nor writes files.
 * Check drives this through Scripts, Invalid, WriteOption and Redirect. Every failure becomes a
 * ScopeText through Rejected, and null means the step is accepted. RunsVitest is a separate test
 * that looks only at the last command segment.
 */
using System.Text;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Paths;
// Adimin kendisini dogrular: hedef HEAD agacinda var mi, package.json
// ve script'i var mi. Kendiliginden bitmeyen (watch) ya da dosya yazan
// komutlar kapi adimi olamaz ve VETO edilir.
namespace PriroTec.Conductor.Status;
public static class ScopeWizardSteps
{
	/// <summary>
	/// Matched ordinally and so case-sensitively: "-U" is not a write flag.
	/// </summary>
	private static readonly IReadOnlySet<string> WriteFlags = new HashSet<string>(StringComparer.Ordinal)
	{ "--write", "--fix", "--update", "-u" };

	/// <summary>
	/// Matched case-insensitively against whole name words, so "test:watch" hits but "watcher" does
	/// not.
	/// </summary>
	private static readonly IReadOnlySet<string> Endless = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{ "watch", "dev", "serve", "preview" };

	private static readonly char[] Separators = [':', '-', '_', '.'];

	// Calistiricilar atlanir: onlarin yerine komutun asil araci sorulur
	// (npx vitest). Ortam atamalari (X=1) da atlanir.
	private static readonly IReadOnlySet<string> Launchers = new HashSet<string>(StringComparer.Ordinal)
		{ "npx", "cross-env" };

	// package.json icindeki script listesi okunur.
	internal static (IReadOnlyList<(string Name, string Command)>? Scripts, string? Error) Scripts(
		IBuildTreeView tree, string package)
	{
		var text = tree.Read(package);
		if (text is null)
		{
			return (null, "package.json icerigi okunmadi");
		}
		try
		{
			using var json = System.Text.Json.JsonDocument.Parse(text);
			if (json.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object ||
				!json.RootElement.TryGetProperty("scripts", out var scripts) ||
				scripts.ValueKind != System.Text.Json.JsonValueKind.Object)
			{
				// A root that is not an object, or a missing or non-object "scripts", gives an
				// empty list rather than an error, so Check reports the script as missing.
				return ([], null);
			}
			var list = scripts.EnumerateObject()
				.Select(p => (p.Name, p.Value.ValueKind == System.Text.Json.JsonValueKind.String ? p.Value.GetString() ?? "" : ""))
				.ToList();
			return (list, null);
		}
		catch (System.Text.Json.JsonException error)
		{
			return (null, error.Message);
		}
	}

	// Sonsuz (watch) ya da dosya yazan script kapi adimi olamaz; isim
	// ':', '-', '_' ve '.' uzerinden parcalanir.
	internal static (string Kind, string Detail)? Invalid(string name, string command)
	{
		var words = name.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
		// "dev-server" splits into "dev" and "server" and is rejected as watch. The command itself
		// is only searched for the literal "--watch".
		if (words.Any(Endless.Contains) || command.Contains("--watch", StringComparison.Ordinal))
		{
			return ("watch", $"{name}: kendiliginden bitmez ('{command}'); kapi adimi olamaz");
		}
		var writes = WriteOption(command);
		return writes is null ? null : ("writes", $"{name}: dosya yazar ({writes}); kapi adimi agaci degistiremez");
	}

	// Son komut parcasinin asil araci vitest mi (cross-env X=1 vitest).
	internal static bool RunsVitest(string command)
	{
		// "tsc && cross-env CI=1 vitest run" leaves " cross-env CI=1 vitest run". cross-env and
		// CI=1 are skipped, so "vitest" decides and the result is true.
		var last = System.Text.RegularExpressions.Regex.Split(command, "&&|\\|\\||;|\\|").LastOrDefault() ?? "";
		foreach (var raw in last.Split([' ', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries))
		{
			var token = raw.Trim('"', '\'');
			if (Launchers.Contains(token) ||
				System.Text.RegularExpressions.Regex.IsMatch(token, "^[A-Za-z_][A-Za-z0-9_]*="))
			{
				continue;
			}
			// The first token that is not skipped decides alone, so "npm test" gives false.
			return token == "vitest" || token.EndsWith("/vitest", StringComparison.Ordinal);
		}
		return false;
	}

	// Yazan secenek, tee ya da dosyaya yonlendirme arar. Secenek tam dugum
	// olarak eslenir ('=' oncesi); 2>&1 gibi akis yonlendirmeleri yazma
	// sayilmaz.
	internal static string? WriteOption(string command)
	{
		// 2>&1 / 1>&2: akis yonlendirmesi, dosya yazmaz.
		var scrubbed = System.Text.RegularExpressions.Regex.Replace(command, @"\d*>&\d+", " ");
		// Splitting on '|', ';' and '&' also catches "build|tee log".
		foreach (var raw in scrubbed.Split([' ', '\t', '\n', '\r', '|', ';', '&'], StringSplitOptions.RemoveEmptyEntries))
		{
			var token = raw.Trim('"', '\'');
			var flag = token.Split('=', 2)[0];
			if (WriteFlags.Contains(flag))
			{
				return flag;
			}
			if (flag.StartsWith("--write-", StringComparison.Ordinal) || flag.StartsWith("--update-", StringComparison.Ordinal))
			{
				// For "--write-cache", the dash after "write" sits at index 7, so the result is
				// "--write-*".
				return flag[..(flag.IndexOf('-', 2) + 1)] + "*";
			}
			if (token == "tee")
			{
				return "tee";
			}
			// Gets the untrimmed token, so surrounding quotes stay in place for the '>' checks.
			var redirect = Redirect(raw);
			if (redirect is not null)
			{
				return redirect;
			}
		}
		return null;
	}

	// Dugumdeki '>' standart cikisi dosyaya yonlendiriyorsa ">" ya da ">>".
	private static string? Redirect(string token)
	{
		var index = token.IndexOf('>');
		// A '>' right after '-' or '=', as in "->" or "=>", is not treated as a redirection.
		if (index < 0 || index > 0 && (token[index - 1] == '-' || token[index - 1] == '='))
		{
			return null;
		}
		// A numeric prefix other than "1" is skipped: "2>err.log" gives null, while "1>out" and
		// ">out" count.
		if (index > 0 && token[..index].All(char.IsAsciiDigit) && token[..index] != "1")
		{
			return null;
		}
		// "out>>log" gives ">>"; a single '>' gives ">".
		return index + 1 < token.Length && token[index + 1] == '>' ? ">>" : ">";
	}

	internal static ScopeText? Check(BuildStepSpec step, IBuildTreeView tree)
	{
		var target = RepoPaths.Relative(step.Path);
		var label = Wire(step.Kind) + " " + target + (step.Script is null ? "" : " " + step.Script);
		var files = tree.Files;
		if (files is null)
		{
			// Without a file list nothing can be judged, so the step is reported as unmeasured
			// rather than rejected.
			return ScopeText.Of("scope.wizard.unmeasured",
				$"{label}: HEAD agaci okunamadi ({tree.FilesAbsence}); adim OLCULEMEDI",
				[("what", "steps"), ("subject", label), ("error", tree.FilesAbsence)]);
		}
		// Tree paths are normalized the same way as the target and compared case-insensitively.
		var known = files.Select(RepoPaths.Relative).ToHashSet(StringComparer.OrdinalIgnoreCase);
		if (step.Kind != BuildStepKind.NpmScript)
		{
			if (!known.Contains(target) || !BuildStepGraph.IsSolution(target) && !BuildStepGraph.IsProject(target))
			{
				return Rejected(label, "target", $"{target} agacta solution ya da proje dosyasi degil", step);
			}
			return null;
		}
		// An empty target means the repository root.
		var package = target.Length == 0 ? "package.json" : target + "/package.json";
		if (!known.Contains(package))
		{
			return Rejected(label, "package", $"{target} dizininde package.json yok", step);
		}
		var (scripts, error) = Scripts(tree, package);
		if (scripts is null)
		{
			return Rejected(label, "package", $"{package} okunamadi ({error})", step);
		}
		// A null Script matches no parsed name, so an npm step without a script stops here.
		if (!scripts.Any(s => s.Name == step.Script))
		{
			return Rejected(label, "script", $"{package} icinde '{step.Script}' script'i yok", step);
		}
		var invalid = Invalid(step.Script, scripts.First(s => s.Name == step.Script).Command);
		// Null from Invalid means no violation, so the step is accepted.
		if (invalid is not { } found)
		{
			return null;
		}
		return Rejected(label, found.Kind, found.Detail, step);
	}

	private static ScopeText Rejected(string label, string reason, string why, BuildStepSpec step)
	{
		return ScopeText.Of("scope.wizard.edit.step.invalid", $"{label}: eklenen adim yazilamaz -- {why}.",
			[("kind", Wire(step.Kind)), ("target", RepoPaths.Relative(step.Path)), ("script", step.Script), ("reason", reason)]);
	}

	/// <summary>
	/// Gives the wire name of the kind, used both in the label and in the rejection parameters.
	/// </summary>
	private static string Wire(BuildStepKind kind) => ScopeStepEdit.KindName(kind);
}
