namespace PriroTec.Conductor.Work;

// Bir anahtarin (durum, sahip, gorunum) sayisi.
public sealed record WorkCount(string Key, int Count);
