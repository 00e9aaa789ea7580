using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PriroTec.TextCatalog;

namespace PriroTec.Conductor.Messages;

/// <summary>
/// The conductor's English and Turkish message catalogs: the catalog files embedded into the
/// executable, with their place references expanded, so every language answers from the running
/// build.
/// </summary>
public static class ConductorMessages
{
	/// <summary>The fallback language of every conductor catalog.</summary>
	public const string Language = "en";

	/// <summary>The catalog key prefix reserved for <see cref="ReferencedPlaces">places</see> — the
	/// shared phrases catalogs cite instead of repeating. A place is referenced from a message as a
	/// reference element (<c>{@place.preview.divider}</c>). A place value is plain text — no
	/// reference, no <c>{n}</c> placeholder.</summary>
	public const string PlacePrefix = "place.";

	/// <summary>The key suffix that marks a panel template — a localized string a panel consumer
	/// interpolates.</summary>
	public const string PanelVariant = "#panel";

	/// <summary>Expands place references in a standalone string by the same grammar as the catalog
	/// expansion, reading the English place values; an unresolvable reference throws a
	/// <see cref="MessageCatalogException"/>.</summary>
	public static string ExpandPlaces(string text) =>
		Expand(text, ReadPlaces.Value, Language, problem => throw new MessageCatalogException("conductor", [problem]));

	/// <summary>Expands place references in every catalog file, each by the places of its own
	/// language; a place value carrying braces and an unresolvable reference are both rejected.
	/// A <see cref="MessageCatalogException"/> names every failure at once.</summary>
	internal static IReadOnlyList<CatalogSource> ExpandPlaces(IReadOnlyList<CatalogSource> files)
	{
		var problems = new List<string>();
		var places = files.Select(f => f.Language).Distinct(StringComparer.Ordinal)
			.ToDictionary(language => language, language => PlacesOf(files, language), StringComparer.Ordinal);
		foreach (var (language, definitions) in places)
		{
			foreach (var (key, value) in definitions)
				if (value.Contains('{') || value.Contains('}'))
					problems.Add($"{language} place '{key}': a place value is plain text (no placeholder, no reference)");
		}
		var expanded = new List<CatalogSource>(files.Count);
		foreach (var file in files)
		{
			if (!PlaceReference.IsMatch(file.Json))
			{
				expanded.Add(file);
				continue;
			}
			using var document = JsonDocument.Parse(file.Json);
			using var output = new MemoryStream();
			using (var writer = new Utf8JsonWriter(output, new JsonWriterOptions { Indented = true }))
			{
				writer.WriteStartObject();
				foreach (var entry in document.RootElement.EnumerateObject())
				{
					if (entry.Value.ValueKind != JsonValueKind.String)
						entry.WriteTo(writer);
					else
						writer.WriteString(entry.Name,
							Expand(entry.Value.GetString()!, places[file.Language], file.Language,
								p => problems.Add($"{file.Name} '{entry.Name}': {p}")));
				}
				writer.WriteEndObject();
			}
			expanded.Add(file with { Json = Encoding.UTF8.GetString(output.ToArray()) });
		}
		if (problems.Count > 0) throw new MessageCatalogException("conductor", problems);
		return expanded;
	}

	private static string Expand(string text, IReadOnlyDictionary<string, string> places, string language,
		Action<string> problem) =>
		PlaceReference.Replace(text, match =>
		{
			var key = match.Groups["key"].Value;
			if (places.TryGetValue(key, out var value)) return value;
			problem(key.StartsWith(PlacePrefix, StringComparison.Ordinal)
				? $"place reference '{match.Value}' has no '{key}' in language '{language}'"
				: $"place reference '{match.Value}' must name a '{PlacePrefix}' key");
			return match.Value;
		});

	private static IReadOnlyDictionary<string, string> PlacesOf(IEnumerable<CatalogSource> files, string language)
	{
		var places = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var file in files.Where(f => f.Language == language))
		{
			using var document = JsonDocument.Parse(file.Json);
			foreach (var entry in document.RootElement.EnumerateObject())
				if (entry.Name.StartsWith(PlacePrefix, StringComparison.Ordinal)
					&& entry.Value.ValueKind == JsonValueKind.String)
					places[entry.Name] = entry.Value.GetString()!;
		}
		return places;
	}

	/// <summary>The catalog in the conductor's fallback <see cref="Language"/>.</summary>
	public static MessageCatalog Catalog => For(Language);

	/// <param name="language">The language to load the catalog in.</param>
	/// <returns>The catalog in <paramref name="language"/>, loaded once on first use. An unknown
	/// language throws: the conductor serves exactly the catalogs it ships.</returns>
	public static MessageCatalog For(string language)
	{
		if (!Catalogs.TryGetValue(language, out var catalog))
			throw new ArgumentOutOfRangeException(nameof(language), language,
				"conductor catalog languages: " + string.Join(", ", Languages));
		return catalog.Value;
	}

	/// <summary>Loads every language's catalog eagerly so a catalog defect throws at the call site.</summary>
	public static void Load()
	{
		foreach (var language in Languages) For(language);
	}

	/// <inheritdoc cref="MessageCatalog.Text(string, ReadOnlySpan{(string Name, object? Value)})"/>
	public static string Text(string key, params ReadOnlySpan<(string Name, object? Value)> arguments) =>
		Catalog.Text(key, arguments);

	/// <summary>The panel-template key for an entry.</summary>
	public static string PanelKey(string code) => code + PanelVariant;

	/// <summary>The panel-template key for an entry's named alt override.</summary>
	public static string PanelKey(string code, string alt) => PanelKey(code) + "." + alt;

	/// <summary>Whether the catalog key is a panel template, rather than an entry's own text.</summary>
	public static bool IsPanelKey(string key) => PanelEntryName(key) is not null;

	/// <summary>The entry a panel template belongs to: <c>host.panel.locale.code#panel</c> names the
	/// entry <c>host.panel.locale.code</c>; an alt template <c>code#panel.alt</c> names the entry and
	/// its alt together as <c>code#alt</c>.</summary>
	/// <returns>The entry name, or <c>null</c> when <paramref name="key"/> is not a panel template.</returns>
	public static string? PanelEntryName(string key)
	{
		var index = key.IndexOf(PanelVariant, StringComparison.Ordinal);
		if (index <= 0) return null;
		var suffix = key[(index + PanelVariant.Length)..];
		return suffix.Length == 0 ? key[..index]
			: suffix[0] != '.' || suffix.Length <= 1 ? null
			: key[..index] + '#' + suffix[1..];
	}

	/// <param name="language">One of <see cref="Languages"/>.</param>
	/// <returns>Every panel template of the language's catalog, base and alt, with places
	/// expanded.</returns>
	public static IReadOnlyDictionary<string, string> PanelTemplates(string language)
	{
		if (!PanelCatalogs.TryGetValue(language, out var templates))
			throw new ArgumentOutOfRangeException(nameof(language), language,
				"conductor catalog languages: " + string.Join(", ", Languages));
		return templates.Value;
	}

	internal static IReadOnlyDictionary<string, string> PanelTemplatesOf(
		IEnumerable<(string Name, string Json)> files, MessageCatalog catalog)
	{
		var templates = new SortedDictionary<string, string>(StringComparer.Ordinal);
		foreach (var (name, json) in files)
		{
			using var document = JsonDocument.Parse(json);
			foreach (var entry in document.RootElement.EnumerateObject())
			{
				var entryName = PanelEntryName(entry.Name);
				if (entryName is null) continue;
				if (!catalog.Contains(entry.Name))
					throw new MessageCatalogException(name,
						["panel key '" + entry.Name + "' is not in the audited catalog"]);
				templates[entryName] = entry.Value.GetString()!;
			}
		}
		return templates;
	}

	/// <summary>A catalog file as it was embedded — the resource name, its language, and the
	/// document.</summary>
	internal sealed record CatalogSource(string Name, string Language, string Json);

	/// <summary>Every catalog file embedded in this assembly, in no particular order.</summary>
	private static IReadOnlyList<CatalogSource> EmbeddedFiles()
	{
		var assembly = typeof(ConductorMessages).Assembly;
		var files = new List<CatalogSource>();
		foreach (var resource in assembly.GetManifestResourceNames())
		{
			var match = CatalogFileName.Match(resource);
			if (!match.Success) continue;
			using var stream = assembly.GetManifestResourceStream(resource)!;
			using var reader = new StreamReader(stream);
			files.Add(new(resource, match.Groups["lang"].Value, reader.ReadToEnd()));
		}
		return files;
	}

	/// <summary>The languages the conductor's catalogs cover — Turkish and English.</summary>
	public static IReadOnlyList<string> Languages { get; } = ["tr", "en"];

	/// <summary>The embedded catalog files with their place references expanded.</summary>
	private static readonly Lazy<IReadOnlyList<CatalogSource>> ExpandedFiles = new(() => ExpandPlaces(EmbeddedFiles()));

	/// <summary>Language → the catalog, loaded lazily from the expanded files.</summary>
	private static readonly IReadOnlyDictionary<string, Lazy<MessageCatalog>> Catalogs =
		Languages.ToDictionary(language => language, language => new Lazy<MessageCatalog>(() =>
			MessageCatalog.Load(
				ExpandedFiles.Value.Select(f => new MessageCatalogFile(f.Name, f.Json)).ToList(),
				Languages, language, typeof(ConductorMessages).Assembly.GetName().Name ?? "conductor")),
			StringComparer.Ordinal);

	private static readonly Regex PlaceReference = new(@"\{@(?<key>[^{}@]*)\}", RegexOptions.CultureInvariant);

	/// <summary>The resource-name convention that marks an embedded catalog file and carries its
	/// language.</summary>
	private static readonly Regex CatalogFileName =
		new(@"messages\.(?<module>[a-z0-9_.]+?)\.(?<lang>[a-z]{2})\.json$", RegexOptions.CultureInvariant);

	/// <summary>The English places, read for reference expansion in standalone strings.</summary>
	private static readonly Lazy<IReadOnlyDictionary<string, string>> ReadPlaces = new(() => PlacesOf(ExpandedFiles.Value, Language));

	/// <summary>The place keys the conductor's own catalogs cite.</summary>
	public static IReadOnlySet<string> ReferencedPlaces { get; } = EmbeddedFiles()
		.SelectMany(f => PlaceReference.Matches(f.Json).Select(m => m.Groups["key"].Value))
		.ToHashSet(StringComparer.Ordinal);

	private static readonly IReadOnlyDictionary<string, Lazy<IReadOnlyDictionary<string, string>>> PanelCatalogs =
		Languages.ToDictionary(language => language, language => new Lazy<IReadOnlyDictionary<string, string>>(
			() => PanelTemplatesOf(ExpandedFiles.Value
					.Where(f => f.Language == language).Select(f => (f.Name, f.Json)), For(language))),
			StringComparer.Ordinal);
}
