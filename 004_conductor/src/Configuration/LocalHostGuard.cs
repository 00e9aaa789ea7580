using System;

namespace PriroTec.Conductor.Configuration;

/// <summary>
/// Loopback denetimleri: Host basliginin yerel makineyi gosterip gostermedigi ve
/// durum degistiren isteklerin yerel bir kaynaktan gelip gelmedigi.
/// </summary>
public static class LocalHostGuard
{
	public static bool IsAllowed(string host)
	{
		if (string.IsNullOrWhiteSpace(host))
		{
			return false;
		}

		var value = host.Trim();
		if (value.StartsWith('['))
		{
			var closeIndex = value.IndexOf(']');
			if (closeIndex < 0)
			{
				return false;
			}

			value = value[1..closeIndex];
		}
		else
		{
			var colonIndex = value.IndexOf(':');
			if (colonIndex >= 0)
			{
				value = value[..colonIndex];
			}
		}

		return value.Equals("localhost", StringComparison.OrdinalIgnoreCase)
			|| value == "127.0.0.1"
			|| value == "::1";
	}

	public static bool IsStateChangeAllowed(string method, string origin, string secFetchSite)
	{
		if (!IsStateChanging(method))
		{
			return true;
		}

		if (!string.IsNullOrWhiteSpace(origin))
		{
			return IsLoopbackOrigin(origin);
		}

		if (!string.IsNullOrWhiteSpace(secFetchSite))
		{
			var value = secFetchSite.Trim().ToLowerInvariant();
			return value == "same-origin" || value == "same-site" || value == "none";
		}

		// Origin yok + Sec-Fetch-Site yok = non-browser caller (curl.exe, Invoke-RestMethod,
		// agent scripts); allowed deliberately. Browser fetch()/XHR/form always send at least
		// one of these headers.
		return true;
	}

	private static bool IsStateChanging(string method)
	{
		return !Microsoft.AspNetCore.Http.HttpMethods.IsGet(method)
			&& !Microsoft.AspNetCore.Http.HttpMethods.IsHead(method)
			&& !Microsoft.AspNetCore.Http.HttpMethods.IsOptions(method)
			&& !Microsoft.AspNetCore.Http.HttpMethods.IsTrace(method);
	}

	private static bool IsLoopbackOrigin(string origin)
	{
		if (!Uri.TryCreate(origin.Trim(), UriKind.Absolute, out var uri))
		{
			return false;
		}

		if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
		{
			return false;
		}

		return IsAllowed(uri.Authority);
	}
}
