/*
 * Looks up the owner of a client socket as a nullable int, with a flag for whether lookups are
 * supported.
 */
using System.Net;

namespace PriroTec.Conductor.Dispatch.Turns;

public interface ITurnCallerSocketOwner
{
    int? OwnerOf(IPEndPoint client, int serverPort);

    bool Supported { get; }
}
