/*
 * Holds a single name constant for an HTTP client.
 */
namespace PriroTec.Conductor.Dispatch.Local;

public static class LmStudioHttpClient
{
    public const string Name = "lmstudio";
}
