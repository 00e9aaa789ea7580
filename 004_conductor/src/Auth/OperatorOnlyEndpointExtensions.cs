using Microsoft.AspNetCore.Builder;

namespace PriroTec.Conductor.Auth;

/// <summary>
/// Endpoint metadata marking write operations that must not be callable with a
/// lane-scoped key. The permission decision itself is made by the lane-key auth
/// middleware; this marker only makes the endpoint visible as operator-only.
/// </summary>
public sealed class OperatorOnlyMetadata
{
	public static readonly OperatorOnlyMetadata Instance = new();
}

public static class OperatorOnlyEndpointExtensions
{
	/// <summary>
	/// Endpoint'e operator-only metadata ekler.
	/// </summary>
	public static RouteHandlerBuilder RequireOperator(this RouteHandlerBuilder builder)
	{
		return builder.WithMetadata(OperatorOnlyMetadata.Instance);
	}

	/// <summary>
	/// Endpoint'e lane-key metadata ekler.
	/// </summary>
	public static RouteHandlerBuilder RequireLaneKey(this RouteHandlerBuilder builder)
	{
		return builder.WithMetadata(LaneKeyOnlyMetadata.Instance);
	}
}

public sealed class LaneKeyOnlyMetadata
{
	public static readonly LaneKeyOnlyMetadata Instance = new();
}
