/*
 * Defines RecipeStates, the three string results of looking up a recipe.
 */
using System.Security.Cryptography;
using Dapper;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Probes;

public static class RecipeStates
{
    public const string Var = "RECETE_VAR";
    public const string Yok = "RECETE_YOK";
    public const string Okunamadi = "OKUNAMADI";
}
