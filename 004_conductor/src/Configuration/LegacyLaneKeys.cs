using System.Linq;
using PriroTec.Conductor.Dispatch;

namespace PriroTec.Conductor.Configuration;

// ESKI sema ANAHTARLARININ adlari tek yerde. Saptama ve goc (POST /lanes/import)
// ayni sabitleri kullanir. CONFIG ANAHTARLARI DEGISMEZ: appsettings kopyalari
// bu anahtarlarla yazilmis olabilir.

/// <summary>
/// Saptama + import icin ESKI ayri-seritleme anahtari adlari.
///
/// Bu anahtarlar artik okunmuyor; operator yine de onlari yazmis olabilir. Bu sinif
/// onlari gorunur kilar: ya bir uyari satiriyla ya da goc icin taranmis degerlerle
/// (POST /lanes/import).
/// </summary>
public static class LegacyLaneKeys
{
	/// <summary>Goc komutu; ipucu metinlerine gomulur.</summary>
	public const string ImportCommand = "POST /lanes/import";

	/// <summary>Goc kaynagi: seritten ROL eslemesi.</summary>
	public const string RetiredLaneRolesKey = "Conductor:LaneRoles";

	/// <summary>Goc kaynagi: seritten LAUNCH HEDEFI ve claude yolu.</summary>
	public const string RetiredRunnerLanesKey = "Conductor:Runner:Lanes";

	/// <summary>KALDIRILDI -- artik okunmuyor; global launch hedefinin yeri makine varsayilani runner.target.default.</summary>
	public const string RetiredRunnerTargetKey = "Conductor:Runner:Target";

	/// <summary>KALDIRILDI -- artik okunmuyor; yerini (claude, wsl) yol satiri (PUT /runner-paths/claude/wsl) ya da Conductor:Runner:ClaudePath aldi.</summary>
	public const string RetiredLocalClaudePathKey = "Conductor:ClaudeLocal:ClaudePath";

	/// <summary>Eski serit adlarinin onegi.</summary>
	public const string LaneKeyPrefix = "prepare-";

	/// <summary>
	/// Yapilandirmada kalan eski serit anahtarlari icin insan-okur uyari satiri; yoksa null.
	/// </summary>
	public static string Detect(Microsoft.Extensions.Configuration.IConfiguration configuration)
	{
		var retired = new System.Collections.Generic.List<string>();
		if (HasChildren(configuration, RetiredLaneRolesKey))
		{
			retired.Add(RetiredLaneRolesKey);
		}
		if (HasChildren(configuration, RetiredRunnerLanesKey))
		{
			retired.Add(RetiredRunnerLanesKey);
		}
		if (retired.Count == 0)
		{
			return null;
		}

		return $"AIT-762: {string.Join(" ve ", retired)} dolu ama ARTIK OKUNMUYOR -- yuva kaydinin tek evi Conductor'in " +
			"yuva defteridir (LaneSeats) ve yuva dagitimda fazin kimligiyle ihtiyac aninda acilir. Bu seritlerin rol eslemesi ve launch hedefi su an ETKISIZ; " +
			$"degerleri tasimak icin '{ImportCommand}' calistirin. claude yolu yuvaya tasinmaz: makinede (calistirici, kabuk) basina tek satirdir (PUT /runner-paths/claude/{{kabuk}}). Eski satirlari silmek guvenlidir.";
	}

	/// <summary>
	/// Kaldirilan Conductor:Runner:Target anahtarinin kirpilmis ham degeri; bos ise null.
	/// </summary>
	public static string RetiredRunnerTarget(Microsoft.Extensions.Configuration.IConfiguration configuration)
	{
		var raw = configuration[RetiredRunnerTargetKey];
		return raw is null || raw.Trim().Length <= 0 ? null : raw.Trim();
	}

	/// <summary>
	/// Eski Conductor:Runner:Target doluysa uyari satiri; makine varsayilanindan ayrisiyorsa bunu da soyler.
	/// </summary>
	public static string DetectRetiredRunnerTarget(Microsoft.Extensions.Configuration.IConfiguration configuration, string machineValue)
	{
		var retired = RetiredRunnerTarget(configuration);
		if (retired is null)
		{
			return null;
		}

		var effective = string.IsNullOrWhiteSpace(machineValue) ? "YAZILMAMIS" : $"'{machineValue}'";
		var disagree = !string.Equals(retired, machineValue, System.StringComparison.OrdinalIgnoreCase)
			? " Degerler AYRISIYOR: gecerli olan makine varsayilanidir."
			: string.Empty;
		return $"AIT-965: {RetiredRunnerTargetKey}='{retired}' dolu ama ARTIK OKUNMUYOR -- global launch hedefinin tek evi " +
			$"makine varsayilani runner.target.default (su an {effective}; yazim yeri {LaneLaunchResolver.DefaultTargetHint}).{disagree} " +
			$"Eski satiri silmek guvenlidir.";
	}

	/// <summary>
	/// Eski Conductor:ClaudeLocal:ClaudePath doluysa uyari satiri. effective, cagiranin cozdugu
	/// etkin WSL claude yoludur; mesaj da o yolu soyler.
	/// </summary>
	public static string DetectRetiredLocalClaudePath(Microsoft.Extensions.Configuration.IConfiguration configuration,
		string effective)
	{
		var retired = configuration[RetiredLocalClaudePathKey];
		if (retired is null || retired.Trim().Length == 0)
		{
			return null;
		}

		var value = retired.Trim();
		var effectiveShown = string.IsNullOrWhiteSpace(effective) ? "YAZILMAMIS" : $"'{effective}'";
		var disagree = string.Equals(value, effective, System.StringComparison.Ordinal)
			? string.Empty
			: " Degerler AYRISIYOR: local tur etkin WSL yoluyla kalkar.";
		return $"AIT-1839: {RetiredLocalClaudePathKey}='{value}' dolu ama ARTIK OKUNMUYOR -- local tur ve Models > Local " +
			$"karti WSL claude yolunu okur: (claude, wsl) yol satiri, yoksa {"Conductor:Runner" + ":ClaudePath"} (su an {effectiveShown}; yazim yeri PUT /runner-paths/claude/wsl).{disagree} " +
			$"Eski satiri silmek guvenlidir.";
	}

	private static bool HasChildren(Microsoft.Extensions.Configuration.IConfiguration configuration, string key)
		=> configuration.GetSection(key).GetChildren().Any();

	/// <summary>Bastaki prepare- onekini duser.</summary>
	public static string StripLaneKeyPrefix(string key)
		=> key.StartsWith(LaneKeyPrefix, System.StringComparison.OrdinalIgnoreCase) ? key[LaneKeyPrefix.Length..] : key;

	/// <summary>
	/// Eski serit anahtarlarindaki dolu degerleri tarar: rol eslemeleri ile her seridin
	/// Target ve ClaudePath degerleri. Yapilandirma bir kok ise her degerin hangi
	/// saglayicidan geldigi ve saglayicilar arasi cakismalar da olculur.
	/// </summary>
	public static LegacyLaneScan Scan(Microsoft.Extensions.Configuration.IConfiguration configuration)
	{
		var root = configuration as Microsoft.Extensions.Configuration.IConfigurationRoot;
		var values = new System.Collections.Generic.List<LegacyLaneValue>();
		var conflicts = new System.Collections.Generic.List<string>();

		foreach (var role in configuration.GetSection(RetiredLaneRolesKey).GetChildren())
		{
			Add(root, role.Path, role.Key.Trim(), "role", role.Value, conflicts, values);
		}

		foreach (var laneSection in configuration.GetSection(RetiredRunnerLanesKey).GetChildren())
		{
			var lane = StripLaneKeyPrefix(laneSection.Key.Trim()).Trim();
			var target = laneSection.GetSection("Target");
			var claudePath = laneSection.GetSection("ClaudePath");
			Add(root, target.Path, lane, "target", target.Value, conflicts, values);
			Add(root, claudePath.Path, lane, "claudePath", claudePath.Value, conflicts, values);
		}

		return new LegacyLaneScan(values, conflicts, root is not null);
	}

	/// <summary>
	/// Anahtari tasiyan saglayicilari sirasiyla listeler (sonuncusu etkin olandir). Ayni anahtar
	/// birden fazla saglayicida FARKLI degere sahipse bir cakisma metni de doner; etkin deger
	/// yine config boru hattinin sirasiyla kazanir.
	/// </summary>
	private static (string Display, string Conflict) DescribeSources(Microsoft.Extensions.Configuration.IConfigurationRoot root, string key, string effective)
	{
		if (root is null)
		{
			return (Display: "saglayici ayrimi OLCULEMEDI (config koku degil, birlesik gorunum)", Conflict: null);
		}

		var hits = new System.Collections.Generic.List<(string Source, string Value)>();
		foreach (var provider in root.Providers)
		{
			if (provider.TryGet(key, out var value) && value is not null)
			{
				hits.Add((provider.ToString() ?? provider.GetType().Name, value.Trim()));
			}
		}

		if (hits.Count == 0)
		{
			return (Display: "degeri tasiyan saglayici bulunamadi (bellek-ici / turetilmis deger)", Conflict: null);
		}

		var chain = string.Join(" -> ", hits.Select((h, i) => $"{h.Source}='{h.Value}'{(i == hits.Count - 1 ? " [ETKIN]" : string.Empty)}"));
		var distinct = hits.Select(h => h.Value).Distinct(System.StringComparer.Ordinal).ToList();
		if (distinct.Count <= 1)
		{
			return (Display: chain, Conflict: null);
		}

		var conflict = $"'{key}' anahtari {hits.Count} kaynakta FARKLI deger tasiyor: {chain}. Su an '{effective}' " +
			"kazaniyor ama bu secim config boru hattinin sirasidir, bir KARAR degil; goc araci cakisan degeri kendi adina tekile INDIRMEZ.";
		return (chain, conflict);
	}

	/// <summary>
	/// Bos olmayan bir degeri kaynak iziyle birlikte taramaya ekler; cakisma varsa onu da kaydeder.
	/// </summary>
	private static void Add(Microsoft.Extensions.Configuration.IConfigurationRoot root, string configKey, string lane, string field, string raw, System.Collections.Generic.List<string> conflicts, System.Collections.Generic.List<LegacyLaneValue> values)
	{
		var value = (raw ?? string.Empty).Trim();
		if (value.Length == 0 || lane.Length == 0)
		{
			return;
		}

		var (source, conflict) = DescribeSources(root, configKey, value);
		if (conflict is not null)
		{
			conflicts.Add(conflict);
		}

		values.Add(new LegacyLaneValue(configKey, lane, field, value, source));
	}
}
