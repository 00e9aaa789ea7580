namespace PriroTec.Conductor.Status;

// Harbor giris istegi: kullanici adi ve parola/token (stdin ile docker'a gider).
public sealed record HarborLoginRequest(string? Username, string? Secret);
