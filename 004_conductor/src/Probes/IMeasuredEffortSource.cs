/*
 * Reads measured effort for a model key. It defines state strings for a measured ceiling and for
 * measured effort, and the two Olculmedi constants hold the same string.
 */
using PriroTec.Conductor.Dispatch.Local;

namespace PriroTec.Conductor.Probes;

public interface IMeasuredEffortSource
{
    MeasuredEffortReading Read(string modelKey);
}

public static class MeasuredCeilingStates
{
    public const string Olculmedi = "OLCULMEDI";
    public const string TavanYok = "TAVAN_YOK";
    public const string TavanVar = "TAVAN_VAR";
}

public static class MeasuredEffortStates
{
    public const string Olculmedi = "OLCULMEDI";
    public const string Kullanilabilir = "KULLANILABILIR";
    public const string Etkisiz = "ETKISIZ";
}
