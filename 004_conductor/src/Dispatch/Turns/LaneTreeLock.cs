namespace PriroTec.Conductor.Dispatch.Turns;

// Ⓓ11B — dal kilidi, ödünç ağacın kilidiyle aynı paylaşımlı uygulama.
public sealed class LaneTreeLock : KeyedPathLock;
