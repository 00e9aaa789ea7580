/*
 * Prints a one-time dashboard login link to the console once the host has started. Listening
 * addresses are only known after startup, so the write is deferred to ApplicationStarted. Write
 * picks a local browse URI from those addresses, has DashboardSessions issue a link for it, and
 * adds a dev-server hint when the dashboard isn't built.
 */
using PriroTec.Conductor.Auth;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace PriroTec.Conductor.Hosting;

/// <summary>
/// Servis çalışmaya başlayınca konsola <b>tek kullanımlık giriş bağlantısı</b>nı
/// yazar (<see cref="DashboardSessions"/>).
/// </summary>
public static class ConsoleSessionLink
{
    /// <summary>Host başladığında bağlantıyı <paramref name="output"/>'a yazar.</summary>
    public static void WriteOnStart(WebApplication app, TextWriter output)
        => app.Lifetime.ApplicationStarted.Register(() => Write(app, output));

    internal static void Write(WebApplication app, TextWriter output)
    {
        // A missing address feature becomes an empty list, so LocalBrowseUri returns null and the
        // fallback message is printed instead of throwing.
        var addresses = app.Services.GetRequiredService<IServer>()
            .Features.Get<IServerAddressesFeature>()?.Addresses
            ?? new List<string>();
        var baseUri = ConductorDashboard.LocalBrowseUri(addresses);
        if (baseUri == null)
        {
            output.WriteLine("Dashboard oturum linki uretilmedi: servisin dinledigi adres okunamadi; servisi yeniden baslatin.");
            return;
        }
        var link = app.Services.GetRequiredService<DashboardSessions>().IssueLinkUri(baseUri, null);
        output.WriteLine($"Dashboard oturumu (tek kullanimlik, {DashboardSessions.LinkLifetime.TotalMinutes:0} dk icinde acin): {link}");
        if (!ConductorDashboard.IsBuilt(app.Environment))
        {
            // Only the path and query are printed, so they can be opened on the dev server's host.
            output.WriteLine("Dashboard derlenmemis: Vite dev sunucusunda ayni yolu acin (" + link.PathAndQuery + "); yonlendirme dev kokune gider.");
        }
    }
}
