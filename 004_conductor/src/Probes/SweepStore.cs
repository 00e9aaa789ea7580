/*
 * Defines SweepStates, the five string states a sweep reports; each value is its constant name in
 * upper case.
 */
using System.Text.Json;
using Dapper;
using PriroTec.ProbeSuite.Sweeps;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Probes;

public static class SweepStates
{
    public const string Bos = "BOS";
    public const string Kosuyor = "KOSUYOR";
    public const string AyarBekliyor = "AYAR_BEKLIYOR";
    public const string Tamam = "TAMAM";
    public const string Eksik = "EKSIK";
}
