/*
 * Turns a failed MCP tools/call into two redacted strings: a log line capped at MaxLineChars and a
 * message for the client. Handles picks which exceptions come here. Describe then takes one of two
 * paths. A ConductorException reuses its coded message and is marked Known. Any other exception
 * gets a message built against the tool's parameter list, which names missing or mistyped
 * arguments (or else the root cause) and then any unknown argument names. Parameter lists come
 * from McpToolParameters.For unless the caller passes them in.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using ModelContextProtocol;

namespace PriroTec.Conductor.Mcp;

/// <summary>
/// MCP <c>tools/call</c> başarısızlığının saf çekirdeği: günlük satırını ve istemciye dönen mesajı üretir.
/// <see cref="McpException"/> ve <see cref="OperationCanceledException"/> işlenmez; ikisi istemciye değişmeden ulaşır.
/// </summary>
public static class CallToolFailureGate
{
    /// <summary>Bir argüman değeri bu uzunlukta kırpılır.</summary>
    public const int MaxValueChars = 200;

    /// <summary>Tüm günlük satırı bu uzunlukta kırpılır.</summary>
    public const int MaxLineChars = 2000;

    /// <summary>Kapının işlediği istisnalar: <see cref="McpException"/> ve
    /// <see cref="OperationCanceledException"/> dışındaki her şey.</summary>
    public static bool Handles(Exception exception) =>
        exception is not McpException
        && exception is not OperationCanceledException;

    /// <summary>
    /// Aracın bilinen parametreleriyle istemciye dönen <see cref="CallToolFailure"/>'ı üretir.
    /// </summary>
    public static CallToolFailure Describe(
        string? toolName,
        IReadOnlyDictionary<string, JsonElement>? arguments,
        Exception exception) => Describe(toolName, arguments, exception, McpToolParameters.For(toolName));

    /// <summary>
    /// Passing null parameters skips both the binding check and the unknown-argument check, so only
    /// the root cause is reported.
    /// </summary>
    public static CallToolFailure Describe(
        string? toolName,
        IReadOnlyDictionary<string, JsonElement>? arguments,
        Exception exception,
        IReadOnlyList<McpToolParameter>? parameters)
    {
        // A null, empty or whitespace-only name is replaced by the localized unnamed-tool text,
        // both in the log and in the client message.
        string tool = string.IsNullOrWhiteSpace(toolName) ? ConductorMessages.Text("mcp.call.failed#part.unnamed.tool") : toolName!;
        string rendered = RenderArguments(arguments);
        // GetBaseException follows the InnerException chain to the innermost exception. The log
        // line pairs the outer type name with this root message.
        Exception root = exception.GetBaseException();

        // Redaction runs before Cap, so the 2000-character limit counts the redacted text. The
        // argument dump has already been redacted once inside RenderArguments.
        string line = $"MCP call-tool dustu: tool={tool} hata={exception.GetType().Name} mesaj=\"{Collapse(root.Message)}\" " +
                      $"argumanlar={rendered}";

        // Any ConductorException, including derived types, skips the parameter analysis and sends
        // its CodedMessage to the client.
        if (exception is ConductorException)
            return new CallToolFailure(
                Cap(SecretRedaction.Apply(line)),
                SecretRedaction.Apply(((ConductorException)exception).CodedMessage),
                Known: true);

        // Known is false here, which separates these generic failures from the coded ones above.
        return new CallToolFailure(
            Cap(SecretRedaction.Apply(line)),
            SecretRedaction.Apply(BuildClientMessage(tool, arguments, exception, root, parameters)),
            Known: false);
    }

    /// <summary>İstemciye dönen mesajı kurar: eksik ya da uyuşmayan parametreler, yoksa kök neden;
    /// ardından bilinmeyen argümanlar.</summary>
    private static string BuildClientMessage(
        string tool,
        IReadOnlyDictionary<string, JsonElement>? arguments,
        Exception exception,
        Exception root,
        IReadOnlyList<McpToolParameter>? parameters)
    {
        var line = new StringBuilder(ConductorMessages.Text("mcp.call.failed#part.header", ("tool", tool)));

        // A null parameter list yields an empty problem list, so the root-cause branch below runs.
        var problems = parameters is null ? [] : BindingProblems(parameters, arguments);
        foreach (string problem in problems)
            line.Append(problem).Append(' ');

        // The exception text is reported only when no binding problem was found, so a mismatch
        // explanation replaces it. If an outer wrapper surrounds, say, a FormatException, both
        // type names appear.
        if (problems.Count == 0)
        {
            line.Append(ConductorMessages.Text(
                "mcp.call.failed#part.cause",
                ("type", root.GetType().Name),
                ("message", Collapse(root.Message))));
            if (exception.GetType() != root.GetType())
                line.Append(ConductorMessages.Text("mcp.call.failed#part.outer", ("type", exception.GetType().Name)));
        }

        if (parameters is not null)
        {
            // UnknownArguments never returns null, so this pattern only tests Count > 0.
            var unknown = UnknownArguments(parameters, arguments);
            if (unknown is { Count: > 0 })
                line.Append(ConductorMessages.Text(
                    "mcp.call.failed#part.arguments.unknown",
                    ("unknown", string.Join(", ", unknown)),
                    ("known", string.Join(", ", parameters.Select(p => p.Name)))));
        }

        // The redaction note is always the last part, whichever branches ran above.
        line.Append(ConductorMessages.Text("mcp.call.failed#part.redacted"));
        return line.ToString();
    }

    /// <summary>
    /// Parameters are checked in declaration order. A missing required parameter reports its wire
    /// type, a missing optional one is skipped, and a present value that fails to bind reports the
    /// JSON kind it actually had. A null dictionary makes every required parameter missing.
    /// </summary>
    private static List<string> BindingProblems(
        IReadOnlyList<McpToolParameter> parameters,
        IReadOnlyDictionary<string, JsonElement>? arguments)
    {
        var problems = new List<string>();
        foreach (McpToolParameter parameter in parameters)
        {
            if (arguments is null || !arguments.TryGetValue(parameter.Name, out JsonElement value))
            {
                if (!parameter.Optional)
                    problems.Add(ConductorMessages.Text(
                        "mcp.call.failed#part.parameter.missing",
                        ("name", parameter.Name),
                        ("wireType", parameter.WireType)));
                continue;
            }

            if (!Binds(value, parameter.ClrType))
                problems.Add(ConductorMessages.Text(
                    "mcp.call.failed#part.parameter.mismatch",
                    ("name", parameter.Name),
                    ("wireType", parameter.WireType),
                    ("wireKind", WireKind(value))));
        }
        return problems;
    }

    /// <summary>
    /// Names are compared case-sensitively with ordinal comparison, so a key "Path" against a
    /// parameter "path" is listed as 'Path'. The output is sorted ordinally; a null dictionary
    /// gives an empty list.
    /// </summary>
    private static List<string> UnknownArguments(
        IReadOnlyList<McpToolParameter> parameters,
        IReadOnlyDictionary<string, JsonElement>? arguments) =>
        arguments?
            .Where(pair => !parameters.Any(p => string.Equals(p.Name, pair.Key, StringComparison.Ordinal)))
            .Select(pair => pair.Key)
            .OrderBy(name => name, StringComparer.Ordinal)
            .Select(name => $"'{name}'")
            .ToList() ?? [];

    /// <summary>Değerin, bağlama seçenekleriyle hedef tipe deserialize edilip edilemediği.</summary>
    private static bool Binds(JsonElement value, Type target)
    {
        // Binding is tested by really deserializing with BindOptions. Only JSON, not-supported and
        // argument exceptions count as a mismatch; any other exception escapes from Describe.
        try
        {
            JsonSerializer.Deserialize(value.GetRawText(), target, BindOptions);
            return true;
        }
        catch (Exception error) when (error is JsonException or NotSupportedException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Null is printed literally. Kinds without a case, such as Undefined, fall back to the enum
    /// name.
    /// </summary>
    private static string WireKind(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => ConductorMessages.Text("mcp.call.failed#part.kind.string"),
        JsonValueKind.Number => ConductorMessages.Text("mcp.call.failed#part.kind.number"),
        JsonValueKind.Array => ConductorMessages.Text("mcp.call.failed#part.kind.array"),
        JsonValueKind.Object => ConductorMessages.Text("mcp.call.failed#part.kind.object"),
        JsonValueKind.True or JsonValueKind.False => ConductorMessages.Text("mcp.call.failed#part.kind.boolean"),
        JsonValueKind.Null => "null",
        _ => value.ValueKind.ToString(),
    };

    /// <summary>Bağlama denemesinde kullanılan JSON seçenekleri.</summary>
    private static readonly JsonSerializerOptions BindOptions = ConductorMcpJsonOptions.Create();

    /// <summary>Argümanların günlüğe yazılan dökümü: anahtarlar sıralı, gizli adlı değerler maskelenmiş,
    /// uzun değerler kırpılmış.</summary>
    public static string RenderArguments(IReadOnlyDictionary<string, JsonElement>? arguments)
    {
        // Null and empty dictionaries give the same fixed text.
        if (arguments is null || arguments.Count == 0)
            return "(arguman yok)";

        // The ordinal key sort keeps the dump in the same order for the same arguments.
        var parts = arguments
            .OrderBy(a => a.Key, StringComparer.Ordinal)
            .Select(a => $"\"{a.Key}\":{RenderValue(a.Key, a.Value)}");

        // The joined object goes through SecretRedaction.Apply on top of the name-based masking
        // done in RenderValue.
        return SecretRedaction.Apply("{" + string.Join(",", parts) + "}");
    }

    private static string RenderValue(string name, JsonElement value)
    {
        // The value is masked by key name before its text is read, so its length is not revealed
        // either.
        if (SecretRedaction.IsSecretName(name))
            return "\"••••\"";

        // Collapse runs before the length check, so the limit counts collapsed text. A
        // 250-character value keeps its first 200 characters plus a "+50" marker.
        string raw = Collapse(value.GetRawText());
        return raw.Length <= MaxValueChars ? raw : $"{raw[..MaxValueChars]}<kirpildi +{raw.Length - MaxValueChars} karakter>";
    }

    /// <summary>
    /// A 2500-character line becomes 2000 characters plus a "+500" marker, so the result is
    /// slightly longer than MaxLineChars.
    /// </summary>
    private static string Cap(string line) =>
        line.Length <= MaxLineChars ? line : $"{line[..MaxLineChars]}<kirpildi +{line.Length - MaxLineChars} karakter>";

    /// <summary>
    /// Carriage returns are dropped and line feeds become spaces, so "a\r\nb" becomes "a b" and
    /// every entry stays on one line.
    /// </summary>
    private static string Collapse(string text) => text.Replace("\r", string.Empty).Replace('\n', ' ');
}
