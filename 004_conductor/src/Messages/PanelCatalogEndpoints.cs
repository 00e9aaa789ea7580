using System.Text.Json;

using PriroTec.Conductor.Errors;
using PriroTec.TextCatalog;

using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Messages;

/// <summary>
/// The conductor's panel integration on the wire: the panel-template catalog an
/// embedder fetches in one host language (see <see cref="ConductorMessages.PanelTemplates"/>).
/// </summary>
public static class PanelCatalogEndpoints
{
	/// <summary>The endpoint's path.</summary>
	public const string Pattern = "/messages/panel";

	/// <summary>The one error a panel fetch can earn: <c>lang</c> is no language the conductor
	/// ships a catalog in.</summary>
	public const string LanguageUnsupportedCode = "panel.catalog.language.unsupported";

	/// <summary>Every panel template the catalog ships in one language, base and alt.</summary>
	public static IResult Get(string lang) => Results.Ok(Templates(lang));

	/// <summary>Every panel template the catalog ships in one language, base and alt; an
	/// unsupported language is rejected with <see cref="LanguageUnsupportedCode"/>.</summary>
	public static IReadOnlyDictionary<string, string> Templates(string lang)
	{
		if (lang is null || !ConductorMessages.Languages.Contains(lang, StringComparer.Ordinal))
			throw ConductorException.Rejected(LanguageUnsupportedCode,
				ConductorMessages.Text("host.panel.catalog.language.unsupported",
					("received", lang), ("supported", string.Join(", ", ConductorMessages.Languages))),
				extensions: ErrorParams.Of(("received", lang), ("supported", ConductorMessages.Languages.ToArray())));
		return ConductorMessages.PanelTemplates(lang);
	}
}
