/*
 * Holds a JSON object document as UTF-8 bytes and edits it by splicing only the byte range that
 * changes, so untouched indentation, member order and unknown members keep their exact text. Every
 * read and edit first reparses the current bytes into a tree of Node records holding byte offsets.
 * It then finds the target by a path of member names, compared case-insensitively, and replaces
 * just that range. Insertions copy the line ending and indentation already present in the text.
 * The static Diff is separate: it aligns the lines of two texts with a longest-common-subsequence
 * table and renders unified-diff hunks.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Status;

/// <summary>
/// worktree-scopes.json'in BIREBIR metni. Belge yapisini bozmaz, onu yeniden
/// yazmaz: her degisiklik yalniz kendi uyesinin/ogesinin baytlarini degistirir,
/// geri kalan metin (girinti, sira, tanimadigimiz uyeler) oldugu gibi kalir.
/// </summary>
public sealed class ScopeManifestText
{
    private static readonly JsonSerializerOptions Literal = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// The only state. Each Splice replaces the array and shifts every later offset, so node
    /// offsets are never kept across edits and each operation reparses.
    /// </summary>
    private byte[] bytes;

    public ScopeManifestText(string text)
    {
        // Blank input becomes an empty object that later insertions can fill. Malformed JSON makes
        // the reader throw a JsonException, and a root array or scalar is rejected below.
        bytes = Encoding.UTF8.GetBytes(string.IsNullOrWhiteSpace(text) ? "{\n}\n" : text);
        if (Parse().Kind != JsonTokenType.StartObject)
        {
            throw new JsonException("worktree-scopes: kok deger nesne olmali.");
        }
    }

    public string Text => Encoding.UTF8.GetString(bytes);

    /// <summary>
    /// Returns a complete JSON string literal with its surrounding quotes.
    /// </summary>
    public static string Quote(string value) => JsonSerializer.Serialize(value, Literal);

    /// <summary>
    /// Items are joined as given, not quoted, so callers pass already-serialized JSON fragments,
    /// such as the output of Quote.
    /// </summary>
    public static string Array(IEnumerable<string> items) => "[" + string.Join(", ", items) + "]";

    // ======================================================================
    // Okuma
    // ======================================================================

    public bool Has(params string[] path) => Find(Parse(), path) is not null;

    /// <summary>
    /// Null when the path is missing. An empty path gives the root, which is always StartObject.
    /// </summary>
    public JsonTokenType? KindOf(params string[] path) => Find(Parse(), path)?.Kind;

    /// <summary>Uyenin/ogenin/kokun, dosyadaki HAMI.</summary>
    public string? Raw(params string[] path)
    {
        // For a member, Start is where its value begins, so this returns the value text without
        // the key.
        Node? node = Find(Parse(), path);
        return node is null
            ? null
            : Encoding.UTF8.GetString(bytes, node.Start, node.End - node.Start);
    }

    // ======================================================================
    // Degistirme -hepsi yalniz kendi metnini ister, gerisine dokunmaz
    // ======================================================================

    public void SetMember(string[] path, string name, string valueJson)
    {
        // Only the value bytes are replaced, so the key's original spelling and spacing stay. A
        // missing member is appended after the last one.
        Node owner = Object(path);
        Node? hit = owner.Members.FirstOrDefault(m => Same(m.Name, name));
        if (hit is not null)
        {
            Splice(hit.Start, hit.End, valueJson);
            return;
        }

        Insert(owner, Quote(name) + ": " + valueJson);
    }

    /// <summary>Uyenin ADINI ve degerini oldugu yerde degistirir; uye yoksa hata verir.</summary>
    public void ReplaceMember(string[] path, string oldName, string newName, string valueJson)
    {
        Node owner = Object(path);
        Node node = owner.Members.FirstOrDefault(m => Same(m.Name, oldName))
            ?? throw new ContentFormatException($"worktree-scopes: {Describe(path)}.{oldName} yok.");
        // Splicing from NameStart rewrites the key and the colon spacing as well, in the form
        // "new": value.
        Splice(node.NameStart, node.End, Quote(newName) + ": " + valueJson);
    }

    public void RemoveMember(string[] path, string name)
    {
        Node owner = Object(path);
        int index = owner.Members.FindIndex(m => Same(m.Name, name));
        if (index < 0)
        {
            throw new ContentFormatException($"worktree-scopes: {Describe([.. path, name])} yok.");
        }

        Node doomed = owner.Members[index];
        // Removing the last member collapses the whole object to {}, dropping any inner whitespace
        // and newlines.
        if (owner.Members.Count == 1)
        {
            Splice(owner.Start, owner.End, "{}");
            return;
        }

        if (index > 0)
        {
            // The cut runs from the end of the previous value to the end of this one, taking the
            // comma, whitespace and key. For {"a": 1, "b": 2}, removing b cuts , "b": 2 and leaves
            // {"a": 1}.
            Splice(owner.Members[index - 1].End, doomed.End, string.Empty);
        }
        else
        {
            // The first member has no predecessor, so the cut runs from its key to the next key.
            // This removes "a": 1, and the next member moves into its place on the same line.
            Splice(doomed.NameStart, owner.Members[1].NameStart, string.Empty);
        }
    }

    public void RemoveItem(string[] path, int index)
    {
        Node array = ArrayAt(path);
        if (index < 0 || index >= array.Members.Count)
        {
            throw new ContentFormatException($"worktree-scopes: {Describe(path)}[{index}] yok.");
        }

        Node doomed = array.Members[index];
        if (array.Members.Count == 1)
        {
            Splice(array.Start, array.End, "[]");
            return;
        }

        if (index > 0)
        {
            Splice(array.Members[index - 1].End, doomed.End, string.Empty);
        }
        else
        {
            // Same rule as for members. Array items have no key, so their value Start is used.
            Splice(doomed.Start, array.Members[1].Start, string.Empty);
        }
    }

    /// <summary>waiting.items[i].reason gibi bir ogeyi, oldugu yerde degistirir.</summary>
    public void SetItemMember(string[] path, int index, string name, string valueJson)
    {
        Node array = ArrayAt(path);
        // Short-circuit evaluation means the pattern is only tested once the index is in range. It
        // binds item only when the element is an object.
        if (index < 0 || index >= array.Members.Count
            || array.Members[index] is not { Kind: JsonTokenType.StartObject } item)
        {
            throw new ContentFormatException($"worktree-scopes: {Describe(path)}[{index}] nesne degil.");
        }

        Node member = item.Members.FirstOrDefault(m => Same(m.Name, name))
            ?? throw new ContentFormatException($"worktree-scopes: {Describe(path)}[{index}].{name} yok.");
        // Unlike SetMember, a missing member is an error here and is never inserted.
        Splice(member.Start, member.End, valueJson);
    }

    public void Append(string[] path, IEnumerable<string> itemsJson)
    {
        foreach (string item in itemsJson)
        {
            // ArrayAt is called again for each item because the previous Insert moved the offsets.
            Insert(ArrayAt(path), item);
        }
    }

    /// <summary>Ogelerin baslangic sutundaki girintisi; yalniz cok satirliysa.</summary>
    public string? IndentOf(params string[] path)
    {
        Node node = Find(Parse(), path) ?? throw new ContentFormatException($"worktree-scopes: {Describe(path)} yok.");
        // Throws instead of returning null when the path is missing. Null means the container is
        // empty or lies entirely on one line.
        return Multiline(node) && node.Members.Count > 0
            ? LineIndent(node.Members[0].NameStart)
            : null;
    }

    // ======================================================================
    // Dugum yollari
    // ======================================================================

    private Node Object(string[] path)
    {
        Node? node = Find(Parse(), path);
        return node is not null && node.Kind == JsonTokenType.StartObject
            ? node
            : throw new ContentFormatException($"worktree-scopes: {Describe(path)} nesne degil.");
    }

    private Node ArrayAt(string[] path)
    {
        Node? node = Find(Parse(), path);
        return node is not null && node.Kind == JsonTokenType.StartArray
            ? node
            : throw new ContentFormatException($"worktree-scopes: {Describe(path)} dizi degil.");
    }

    private void Insert(Node node, string member)
    {
        // Multi-line containers get a comma, a newline and the last member's line indent.
        // Single-line containers get an inline ", ".
        if (node.Members.Count > 0)
        {
            Node last = node.Members[^1];
            Splice(last.End, last.End, Multiline(node) ? "," + Newline + LineIndent(last.NameStart) + member : ", " + member);
            return;
        }

        string open = node.Kind == JsonTokenType.StartObject ? "{" : "[";
        string close = node.Kind == JsonTokenType.StartObject ? "}" : "]";
        // An empty root opens onto separate lines with a two-space indent. For example, {} with
        // member "a": 1 becomes {, then   "a": 1, then } on three lines. Nested empty containers
        // stay on one line as { member }.
        Splice(node.Start, node.End, node.Depth == 0
            ? $"{open}{Newline}  {member}{Newline}{close}"
            : $"{open} {member} {close}");
    }

    /// <summary>
    /// CRLF is used if it appears anywhere in the document, otherwise LF.
    /// </summary>
    public string Newline => bytes.AsSpan().IndexOf("\r\n"u8) >= 0 ? "\r\n" : "\n";

    /// <summary>
    /// Counts any LF between the opening and closing bracket, including one inside a nested value.
    /// </summary>
    private bool Multiline(Node node) =>
        System.Array.IndexOf(bytes, (byte)'\n', node.Start, node.End - node.Start) >= 0;

    /// <summary>
    /// Walks back to the start of the line, then collects its leading spaces and tabs. This gives
    /// the indent of the whole line, not the column of the position.
    /// </summary>
    private string LineIndent(int position)
    {
        int line = position;
        while (line > 0 && bytes[line - 1] != '\n')
        {
            line--;
        }

        int end = line;
        while (end < bytes.Length && bytes[end] is (byte)' ' or (byte)'\t')
        {
            end++;
        }

        return Encoding.UTF8.GetString(bytes, line, end - line);
    }

    private void Splice(int start, int end, string replacement)
    {
        byte[] edit = Encoding.UTF8.GetBytes(replacement);
        // Builds a new array. Everything after end shifts by the difference between the
        // replacement length and end minus start.
        bytes = [.. bytes.AsSpan(0, start), .. edit, .. bytes.AsSpan(end)];
    }

    // ======================================================================
    // Parser ve diff
    // ======================================================================

    private static bool Same(string? a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static string Describe(string[] path) => path.Length == 0 ? "kok" : string.Join("/", path);

    /// <summary>
    /// An empty path returns the root. Only objects are descended, so passing through an array or
    /// scalar yields null. With duplicate keys, the first case-insensitive match wins.
    /// </summary>
    private static Node? Find(Node root, string[] path)
    {
        Node? node = root;
        foreach (string key in path)
        {
            node = node.Kind == JsonTokenType.StartObject
                ? node.Members.FirstOrDefault(m => Same(m.Name, key))
                : null;
            if (node is null)
            {
                return null;
            }
        }

        return node;
    }

    private Node Parse()
    {
        // Default reader options reject comments and trailing commas, so such documents throw
        // here.
        var reader = new Utf8JsonReader(bytes, default);
        if (!reader.Read())
        {
            throw new JsonException("worktree-scopes: bos belge.");
        }

        // A nameStart of -1 makes the root's NameStart equal to its Start.
        return Read(ref reader, null, -1, 0);
    }

    /// <summary>
    /// Recursive. On entry the reader sits on the value's first token. On return it sits on the
    /// value's last token (the closing bracket or the scalar itself), so the caller's next Read
    /// moves past it.
    /// </summary>
    private static Node Read(ref Utf8JsonReader reader, string? name, int nameStart, int depth)
    {
        int start = (int)reader.TokenStartIndex;
        JsonTokenType kind = reader.TokenType;
        var members = new List<Node>();

        if (kind == JsonTokenType.StartObject)
        {
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                string key = reader.GetString()!;
                // The offset of the key's opening quote. The next Read moves onto the value.
                int keyStart = (int)reader.TokenStartIndex;
                reader.Read();
                members.Add(Read(ref reader, key, keyStart, depth + 1));
            }

            // The reader now sits on the closing brace, so End is one byte past it.
            return new Node(name, nameStart < 0 ? start : nameStart, start, (int)reader.TokenStartIndex + 1, kind, depth, members);
        }

        if (kind == JsonTokenType.StartArray)
        {
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                members.Add(Read(ref reader, null, (int)reader.TokenStartIndex, depth + 1));
            }

            return new Node(name, nameStart < 0 ? start : nameStart, start, (int)reader.TokenStartIndex + 1, kind, depth, members);
        }

        // For strings, ValueSpan is the raw text between the quotes, so 2 is added for the quotes.
        // "ab" has a ValueSpan of 2, giving End = Start + 4.
        int length = reader.ValueSpan.Length + (kind == JsonTokenType.String ? 2 : 0);
        return new Node(name, nameStart < 0 ? start : nameStart, start, start + length, kind, depth, members);
    }

    /// <summary>
    /// Start..End covers only the value. NameStart is the key's opening quote for members and
    /// equals Start for array items and the root. Depth is 0 at the root.
    /// </summary>
    private sealed record Node(
        string? Name, int NameStart, int Start, int End, JsonTokenType Kind, int Depth, List<Node> Members);

    /// <summary>
    /// Iki metin arasinda unified diff; her hunk degisikligin cevresinde
    /// context kadar ortak satir tasir. Metinler ayniysa bos doner.
    /// </summary>
    public static string Diff(string before, string after, int context = 2)
    {
        // Lines normalizes CRLF and drops trailing newlines, so texts that differ only in those
        // produce an empty diff.
        string[] a = Lines(before);
        string[] b = Lines(after);
        List<(char Op, string Text)> ops = Align(a, b);
        if (ops.All(o => o.Op == ' '))
        {
            return string.Empty;
        }

        var output = new StringBuilder();
        int cursor = 0;
        while (true)
        {
            int from = ops.FindIndex(cursor, o => o.Op != ' ');
            if (from < 0)
            {
                break;
            }

            int to = from;
            // Changes stay in one hunk while the unchanged gap between them is at most 2*context.
            // With context 2, changes at ops 3 and 8 (gap 4) are merged, but 3 and 9 (gap 5) are
            // split.
            for (int i = from + 1; i < ops.Count; i++)
            {
                if (ops[i].Op != ' ')
                {
                    if (i - to - 1 > 2 * context)
                    {
                        break;
                    }

                    to = i;
                }
            }

            // Clamping to cursor keeps a hunk's leading context from repeating the previous hunk's
            // trailing context.
            int lo = Math.Max(cursor, from - context);
            int hi = Math.Min(ops.Count, to + context + 1);
            List<(char Op, string Text)> hunk = ops.GetRange(lo, hi - lo);
            // Counts the ops before the hunk that exist in the old text (anything not '+'), plus
            // one for 1-based numbering. newStart does the same for the new text.
            int oldStart = ops.Take(lo).Count(o => o.Op != '+') + 1;
            int newStart = ops.Take(lo).Count(o => o.Op != '-') + 1;
            output.Append($"@@ -{oldStart},{hunk.Count(o => o.Op != '+')} +{newStart},{hunk.Count(o => o.Op != '-')} @@\n");
            foreach ((char op, string text) in hunk)
            {
                output.Append(op).Append(text).Append('\n');
            }

            cursor = hi;
        }

        return output.ToString();
    }

    /// <summary>Iki satir dizisini, ortak bas ve sonu atlayip en uzun ortak
    /// alt dizi tablosuyla hizalar.</summary>
    private static List<(char Op, string Text)> Align(string[] a, string[] b)
    {
        // The common prefix and suffix are trimmed so the quadratic table only covers the changed
        // middle.
        int head = 0;
        while (head < a.Length && head < b.Length && a[head] == b[head])
        {
            head++;
        }

        int tail = 0;
        // The bound excludes the prefix lines, so prefix and suffix never overlap. For example, a
        // and b both equal [x, x] gives head 2 and tail 0.
        while (tail < a.Length - head && tail < b.Length - head && a[a.Length - 1 - tail] == b[b.Length - 1 - tail])
        {
            tail++;
        }

        int n = a.Length - head - tail, m = b.Length - head - tail;
        var length = new int[n + 1, m + 1];
        // length[i, j] holds the longest common subsequence of the remaining middle lines
        // a[head+i..] and b[head+j..].
        for (int i = n - 1; i >= 0; i--)
        {
            for (int j = m - 1; j >= 0; j--)
            {
                length[i, j] = a[head + i] == b[head + j]
                    ? length[i + 1, j + 1] + 1
                    : Math.Max(length[i + 1, j], length[i, j + 1]);
            }
        }

        var ops = new List<(char Op, string Text)>(a.Length + b.Length);
        ops.AddRange(a.Take(head).Select(l => (' ', l)));
        var deleted = new List<string>();
        var added = new List<string>();
        void Flush()
        {
            ops.AddRange(deleted.Select(l => ('-', l)));
            ops.AddRange(added.Select(l => ('+', l)));
            deleted.Clear();
            added.Clear();
        }

        int i2 = 0, j2 = 0;
        while (i2 < n || j2 < m)
        {
            // Matching lines flush any pending run. Otherwise a deletion is chosen when skipping
            // an old line keeps at least as long a subsequence, so ties favour deletion. Flush
            // then emits each run's deletions before its additions.
            if (i2 < n && j2 < m && a[head + i2] == b[head + j2])
            {
                Flush();
                ops.Add((' ', a[head + i2]));
                i2++;
                j2++;
            }
            else if (j2 >= m || (i2 < n && length[i2 + 1, j2] >= length[i2, j2 + 1]))
            {
                deleted.Add(a[head + i2++]);
            }
            else
            {
                added.Add(b[head + j2++]);
            }
        }

        Flush();
        ops.AddRange(a.Skip(a.Length - tail).Select(l => (' ', l)));
        return ops;
    }

    /// <summary>
    /// Empty text yields a single empty line rather than no lines.
    /// </summary>
    private static string[] Lines(string text) =>
        text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
}
