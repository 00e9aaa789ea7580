namespace PriroTec.Conductor.Status;

// Bir kabuktaki giris/cikis sonucu: "succeeded" ya da "failed" ve hatanin kodlu metni.
public sealed record HarborShellLogin(string Shell, string Outcome, string? Detail, string? DetailCode,
    IReadOnlyDictionary<string, object>? DetailParams);
