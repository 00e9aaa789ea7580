/*
 * Exercises MessageCatalog loading from per-module, per-language JSON files, rendering with named
 * arguments, the obsolete Format and Validate surface, the source usage scanner and the MessageKey
 * grammar. Load always supplies a greet module in en and tr, with the tr file under a subfolder,
 * and appends any extra files. Each load test therefore adds one file that breaks one rule.
 */
using PriroTec.TextCatalog;

namespace PriroTec.Conductor.Tests.TextCatalog;

#pragma warning disable CS0618 // Format, Validate, MessageSpec: eski ama calisan yuzey
public sealed class MessageCatalogTests : TempDirTest
{
    /// <summary>
    /// A module missing a file for one of these languages fails to load, as the feed case without
    /// tr shows.
    /// </summary>
    private static readonly string[] Languages = ["en", "tr"];

    /// <summary>
    /// The tr file sits under res/ and still loads, so the folder does not affect how the name is
    /// read.
    /// </summary>
    private static MessageCatalog Load(string active = "en", params MessageCatalogFile[] extra) => MessageCatalog.Load(
        [
            new("messages.greet.en.json", """{"greet.hello": "Hello {name}, {{ok}}", "greet.bye": "Bye"}"""),
            new("res/messages.greet.tr.json", """{"greet.hello": "Merhaba {name}, {{ok}}", "greet.bye": "Gule gule"}"""),
            .. extra,
        ], Languages, active);

    [Fact]
    public void A_modular_catalog_renders_its_active_language_and_checks_arguments()
    {
        var catalog = Load("tr");
        // {name} is filled in, and the doubled braces come out as a literal {ok}.
        Assert.Equal("Merhaba Ada, {ok}", catalog.Text("greet.hello", ("name", "Ada")));
        Assert.Equal("Merhaba Ada, {ok}", catalog.Format("greet.hello", ("name", "Ada")));
        // An empty dictionary is accepted for a message with no placeholders.
        Assert.Equal("Gule gule", catalog.Text("greet.bye", new Dictionary<string, object?>()));
        // A missing required argument, an unexpected extra argument and an unknown key all throw.
        Assert.Throws<MessageCatalogException>(() => catalog.Text("greet.hello"));
        Assert.Throws<MessageCatalogException>(() => catalog.Text("greet.hello", ("name", 1), ("extra", 2)));
        Assert.Throws<MessageCatalogException>(() => catalog.Text("greet.nope"));

        // Matching specs pass without throwing.
        catalog.Validate([new MessageSpec("greet.hello", "name"), new MessageSpec("greet.bye")]);
        // A spec for a key the catalog lacks makes Validate throw, and the message names that key.
        var problem = Assert.Throws<MessageCatalogException>(() => catalog.Validate([new MessageSpec("greet.hello"), new MessageSpec("greet.x")]));
        Assert.Contains("greet.x", problem.Message);
    }

    /// <summary>
    /// Each supplied file is checked on load, not only the active language's file.
    /// </summary>
    [Theory]
    [InlineData("messages.greet.de.json", """{"greet.hi": "x"}""")]           // yuklenmeyen dil
    [InlineData("messages.feed.en.json", """{"feed.a": "x"}""")]              // tr dosyasi yok
    [InlineData("messages.feed.en.json", """{"greet.other": "x"}""")]         // anahtar baska modulun
    [InlineData("greet.en.txt", "{}")]                                        // katalog adi degil
    [InlineData("messages.feed.en.json", """{"feed.a": "{unclosed"}""")]      // bozuk sablon
    public void Load_audits_every_file(string name, string json) =>
        Assert.Throws<MessageCatalogException>(() => Load("en", new MessageCatalogFile(name, json)));

    [Fact]
    public void The_usage_scanner_finds_missing_unused_and_mismatched_keys()
    {
        // The first call hides a closing parenthesis inside a string and a comment, the third
        // names the key by argument name but passes who, and the fourth passes a variable the
        // scanner cannot look inside.
        File.WriteAllText(Path.Combine(dir, "Use.cs"), """
            var a = messages.Text("greet.hello", ("name", "a, (b)") /* ) */);
            var b = messages.Text("greet.missing");
            var c = messages.Text(key: "greet.hello", ("who", x));
            var d = messages.Text("greet.hello", values);
            """);
        var report = MessageKeyUsageScanner.Scan(Load(), [dir], runtimeKeys: ["greet.runtime"]);

        Assert.False(report.IsClean);
        // All four Text calls count as usages, including the one with a named key argument.
        Assert.Equal(4, report.UsageCount);
        Assert.Equal("greet.missing", Assert.Single(report.MissingFromCatalog).Key);
        // greet.bye is never called, and greet.hello is used, so only greet.bye is unused.
        Assert.Equal(["greet.bye"], report.UnusedInCatalog);
        // Keys given as runtime keys but absent from the catalog are reported on their own.
        Assert.Equal(["greet.runtime"], report.DeclaredNotInCatalog);
        // Only the third call, with who in place of name, is a parameter mismatch.
        Assert.Equal(3, Assert.Single(report.ParameterMismatches).Usage.Line);
        // The fourth call's dictionary cannot be checked, so it is listed as unevaluated rather
        // than mismatched.
        Assert.Single(report.UnevaluatedParameters);
    }

    /// <summary>
    /// Dotted segments may be followed by @ and then #, but not # before @ and not @ twice; the
    /// module is the first dotted segment, or common when there is no dot.
    /// </summary>
    [Theory]
    [InlineData("feed.input.address", true, "feed")]
    [InlineData("rate@spot#ask", true, "common")]
    [InlineData("feed.section@name", true, "feed")]
    [InlineData("rate#ask@spot", false, null)]
    [InlineData("a@b@c", false, null)]
    [InlineData("has space", false, null)]
    [InlineData("#v", false, null)]
    public void Message_keys_follow_their_grammar(string key, bool valid, string? module)
    {
        Assert.Equal(valid, MessageKey.IsValid(key));
        // ModuleOf refuses an invalid key with ArgumentException instead of returning a module.
        if (valid) Assert.Equal(module, MessageKey.ModuleOf(key));
        else Assert.Throws<ArgumentException>(() => MessageKey.ModuleOf(key));
    }
}
