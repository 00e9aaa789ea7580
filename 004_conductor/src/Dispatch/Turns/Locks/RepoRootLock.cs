/*
 * Declares a sealed lock type that adds nothing to KeyedPathLock.
 */
namespace PriroTec.Conductor.Dispatch.Turns.Locks;

public sealed class RepoRootLock : KeyedPathLock;
