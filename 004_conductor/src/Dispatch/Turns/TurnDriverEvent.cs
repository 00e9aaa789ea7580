namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Küçük olay sınıflama kapısı (farezin olay kuralı): işi türleri arasında
/// mekanik, bekleme yok. Sınıflar: araç çağrısı/başarısız, kullanım
/// zarfı, dönüş gönderimi, yeni skill tanıtımı, izin reddi, ajan mesajı,
/// dönüş sonu, yürütme hatası. Sınıf-dışı denksizlik yazıya geçmez
/// (farez § Kanıt camı; control-flow program notu satır 12).
/// </summary>
public static class TurnDriverEvent
{
    public const string ToolCall = "tool-call";
    public const string ToolError = "tool-error";
    public const string PermissionDenial = "permission-denial";
    public const string Message = "message";
    public const string TurnEnd = "turn-end";
    public const string ExecutionError = "execution-error";
    public const string Usage = "usage";
    /// <summary>Dönüş gönderimi — panel tuşu /state/input ucundan geçer.</summary>
    public const string ReturnSend = "return-send";
    /// <summary>Oturum skill listesi — oturum-kapsamı, yapay tur ile ölçülür
    /// (farez § Skill bildirimleri baz alan ölçümü).</summary>
    public const string SkillListing = "skill-listing";

    public static string ClassOf(string eventKind) => eventKind switch
    {
        ToolCall => ToolCall,
        ToolError => ToolError,
        PermissionDenial => PermissionDenial,
        "send-ok" or "send-failed" or "send-unmeasured" => ReturnSend,
        "message-queue" => Message,
        TurnEnd => TurnEnd,
        ExecutionError => ExecutionError,
        _ => throw new ArgumentOutOfRangeException(nameof(eventKind), eventKind, null)
    };

    public static readonly IReadOnlyList<string> All =
        [ToolCall, ToolError, PermissionDenial, Message, TurnEnd, ExecutionError, Usage, ReturnSend, SkillListing];
}
