namespace PriroTec.Conductor.Work;

// Siralanmis satir kumesinin bir sayfasi; Next son sayfada null.
public sealed record WorkGroupPage(int Total, int Offset, int Limit, int? Next);
