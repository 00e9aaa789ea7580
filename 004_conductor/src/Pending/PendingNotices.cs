/*
 * Decides whether a desktop balloon should be raised for pending items and builds its text. Read
 * loads the notify mode and quiet hours from machine settings. Detect compares each project's
 * readable sources with a caller-supplied lookup of already seen keys, returns the seen-key lists
 * to persist, and picks one lead among unseen items the mode allows. Compose turns that lead into
 * a length-capped balloon whose target path points back to the pending page.
 */
namespace PriroTec.Conductor.Pending;

using Conductor.Settings;

using Json = System.Text.Json.JsonSerializer;

/// <summary>Bildirim tercihi: blocking = sadece blocking:true olanlar, all = hepsi, off = hic baloon yok. Bu ayar sadece BALOON filtresi.</summary>
public sealed record PendingNotifySettings(string Mode, QuietHours? Quiet)
{
    public const string Blocking = "blocking", All = "all", Off = "off";
    /// <summary>
    /// Read accepts a stored mode only if it appears in this list.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> Modes = new[] { Blocking, All, Off };

    /// <summary>Gecersiz mode varsayilan blocking'e duser; gecersiz sessiz saat bos kalir.</summary>
    public static PendingNotifySettings Read(IMachineSettingsStore machine)
    {
        // The stored value is trimmed and lowercased, so " ALL" becomes "all"; null or unknown
        // text falls back to blocking.
        var mode = machine.Get("pending.notify.mode")?.Trim().ToLowerInvariant() is { } m && Modes.Contains(m) ? m : Blocking;
        return new PendingNotifySettings(mode, QuietHours.TryParse(machine.Get("pending.notify.quiet"), out var q) ? q : null);
    }

    /// <summary>
    /// Off and any other mode notify nothing; blocking only passes items whose flag is exactly
    /// true.
    /// </summary>
    public bool Notifies(PendingItem item) => Mode switch { All => true, Blocking => item.Blocking == true, _ => false };
}

/// <summary>Bir projenin bir kaynagi icin gorulmus anahtarlarin guncel listesi.</summary>
public sealed record PendingSeenUpdate(string Project, string Kind, System.Collections.Generic.IReadOnlyList<string> Keys);

/// <summary>
/// Notice is null when no unseen notifiable item exists, but Updates are still filled.
/// </summary>
public sealed record PendingDetection(System.Collections.Generic.IReadOnlyList<PendingSeenUpdate> Updates, PendingNotice? Notice);

public static class PendingNoticeDetector
{
    /// <summary>Okunabilen her kaynak icin gorulmus anahtarlar guncellenir (bos olsa bile); okunamayan kaynaga dokunulmaz. Bildirim tercihine uyan ve daha once gorulmemis bekleyenlerden blocking olan once secilir ve TEK baloon olusturulur.</summary>
    public static PendingDetection Detect(System.Collections.Generic.IReadOnlyList<PendingView> views, System.Func<string, System.Collections.Generic.IReadOnlySet<string>> seen, PendingNotifySettings settings)
    {
        var updates = new System.Collections.Generic.List<PendingSeenUpdate>();
        var novel = new System.Collections.Generic.List<(string Project, PendingItem Item)>();
        var groups = new System.Collections.Generic.HashSet<(string, string)>();
        foreach (var view in views)
        {
            // The seen lookup is called once per view, keyed by project.
            var known = seen(view.Project);
            foreach (var source in view.Sources.Where(s => s.Read))
            {
                var keys = view.Items.Where(i => i.Kind == source.Kind).ToList();
                // The key list is written even when empty, so a source with no items clears its
                // seen set.
                updates.Add(new PendingSeenUpdate(view.Project, source.Kind, keys.Select(i => i.Key).Distinct().ToList()));
                foreach (var item in keys.Where(settings.Notifies))
                {
                    // Groups counts distinct project/group pairs among all notifiable items, seen
                    // or not, and becomes the total pending count.
                    groups.Add((view.Project, item.Address.Group));
                    if (!known.Contains(item.Key)) novel.Add((view.Project, item));
                }
            }
        }
        if (novel.Count == 0) return new PendingDetection(updates, null);
        // OrderBy is stable, so the lead is the first blocking new item in view and source order,
        // or the first new item if none is blocking.
        var lead = novel.OrderBy(f => f.Item.Blocking == true ? 0 : 1).First();
        // New items in the same project and group count once, so three new questions in one phase
        // give a count of 1.
        var distinct = novel.Select(f => (f.Project, f.Item.Address.Group)).Distinct().Count();
        return new PendingDetection(updates, PendingNotice.Compose(lead.Project, lead.Item, distinct, groups.Count));
    }
}

/// <summary>Masaustu baloon'u: baslik sabit, metin en fazla MaxTextLength karakter; TargetPath Bekleyenler sayfasinda ilgili satiri acar.</summary>
public sealed record PendingNotice(string Project, PendingItem Lead, int NewCount, int PendingCount, string Title, string Text, string TargetPath)
{
    public const int MaxTextLength = 255;
    public const string BalloonTitle = "Conductor - Bekleyenler";
    public static string PathOf(string project, PendingItem item) => $"/pending?project={System.Uri.EscapeDataString(project)}&item={System.Uri.EscapeDataString(item.Key)}";
    public static PendingNotice Compose(string project, PendingItem lead, int newCount, int pendingCount)
    {
        var kind = KindLabel(lead.Kind);
        var address = AddressLabel(lead.Address);
        var criteria = lead.UnapprovedCriteria is { } n ? $" ({n} kriter)" : "";
        var head = kind + ": " + address + criteria;
        var more = newCount > 1 ? $"\n+{newCount - 1} yeni daha" : "";
        var footer = $"{more}\nToplam {pendingCount} bekleyen. Tiklayin: Bekleyenler'de acin.";
        // Room is what remains for the item title; with a 40-char head and 60-char footer it is
        // 152, and a 200-char title becomes 149 chars plus "...".
        var room = MaxTextLength - head.Length - footer.Length - 3;
        // When head and footer leave no room, the title is dropped entirely.
        var title = room <= 0 ? "" : lead.Title.Length <= room ? lead.Title : lead.Title[..System.Math.Max(0, room - 3)] + "...";
        var text = (title.Length > 0 ? head + "\n" + title : head) + footer;
        // The final cut to 255 only matters when head and footer alone already exceed the limit.
        return new PendingNotice(project, lead, newCount, pendingCount, BalloonTitle, text.Length <= MaxTextLength ? text : text[..MaxTextLength], PathOf(project, lead));
    }

    /// <summary>
    /// An unknown kind is shown as its raw string.
    /// </summary>
    public static string KindLabel(string kind) => kind switch
    {
        PendingKinds.Checkpoint => "Onay bekleyen checkpoint", PendingKinds.Question => "Cevap bekleyen soru",
        PendingKinds.Review => "Review bekleyen faz", PendingKinds.IssueAnswer => "Cevap bekleyen issue",
        PendingKinds.KbCandidates => "Karar bekleyen KB adayi", PendingKinds.CriterionApproval => "Onay bekleyen kriter", _ => kind,
    };

    /// <summary>Issue icin referansi, digerleri icin gorev ve faz (varsa soru sirasi ya da aday) etiketi.</summary>
    private static string AddressLabel(PendingAddress address) => address.IssueNumber is not null ? address.IssueRef ?? address.Group
        : address.QuestionOrdinal is { } ord ? $"{address.TaskRef} F{address.PhaseNumber} soru {ord}"
        : address.CandidateId is { } cand ? $"{address.TaskRef} F{address.PhaseNumber} aday {cand}"
        : $"{address.TaskRef} F{address.PhaseNumber}";
}
